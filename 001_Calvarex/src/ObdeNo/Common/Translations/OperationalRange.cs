/*
 * One labelled min/max band with a type string and an alert flag, read and written through
 * Json.NET properties.
 */
using Newtonsoft.Json;
using System;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class OperationalRange
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("min")]
		public double Min { get; set; }

		[JsonProperty("max")]
		public double Max { get; set; }

		[JsonProperty("alert")]
		public bool Alert { get; set; }

		[JsonProperty("label")]
		public string Label { get; set; }
	}
}
