/*
 * Settings for a script-computed parameter: input parameters as key/alias pairs, the script text
 * (default "result = 2") and a sample rate defaulting to 1.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class ScriptedParameterOptions
	{
		[JsonProperty("input_parameters")]
		public List<ScriptVariableInfo> InputParameters = new List<ScriptVariableInfo>();

		[JsonProperty("script")]
		public string Script = "result = 2";

		[JsonProperty("sample_rate")]
		public int SampleRate = 1;
	}

	public class ScriptVariableInfo
	{
		[JsonProperty("key")]
		public string Key;

		[JsonProperty("alias")]
		public string Alias;
	}
}
