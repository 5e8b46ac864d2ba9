/*
 * Maps part of a sample to one word: an index defaulting to 1, a shift, and a mask defaulting to
 * 4095, which keeps all twelve low bits.
 */
using Newtonsoft.Json;
using System;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class Arinc717WordDescription
	{
		[JsonProperty("shift")]
		public short Shift;

		[JsonProperty("word_index")]
		public int WordIndex = 1;

		[JsonProperty("mask")]
		public UInt16 Mask = 4095;
	}
}
