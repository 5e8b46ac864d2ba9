/*
 * Describes one sample of an ARINC 717 parameter: an optional superframe index, the words it is
 * built from, and four subframe flags that all default to true.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class Arinc717SampleDescription
	{
		[JsonProperty("superframe_index")]
		public int? SuperframeIndex;

		[JsonProperty("words")]
		public List<Arinc717WordDescription> Words = new List<Arinc717WordDescription>();

		[JsonProperty("subframe1")]
		public bool SubFrame1 = true;

		[JsonProperty("subframe2")]
		public bool SubFrame2 = true;

		[JsonProperty("subframe3")]
		public bool SubFrame3 = true;

		[JsonProperty("subframe4")]
		public bool SubFrame4 = true;
	}
}
