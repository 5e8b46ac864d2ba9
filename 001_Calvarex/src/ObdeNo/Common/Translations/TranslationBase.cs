using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Translations.Export;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations
{
	/// <summary>
	/// One entry of a template's translations. A subclass starts with its own "type", which
	/// TranslationConverter reads to rebuild the same subclass when a saved template is loaded;
	/// an entry of any other type stays a plain TranslationBase.
	/// </summary>
	public class TranslationBase
	{
		[JsonProperty("type")]
		public string Type;

		[JsonProperty("name")]
		public string Name;

		[JsonProperty("group")]
		public string Group;

		[JsonProperty("source")]
		public string Source;

		[JsonProperty("source_key")]
		public string SourceKey;

		[JsonProperty("internal")]
		public bool Internal;

		[JsonProperty("enabled")]
		public bool Enabled;

		[JsonProperty("graph")]
		public bool Graph;

		[JsonProperty("csv_enabled")]
		public bool CSVEnabled = true;

		[JsonProperty("filters")]
		public List<ParameterFilterDefinition> Filters = new List<ParameterFilterDefinition>();

		/// <summary>
		/// Null unless the entry is a scripted parameter.
		/// </summary>
		[JsonProperty("scripted_parameter_options")]
		public ScriptedParameterOptions ScriptedParameterOptions;

		[JsonProperty("arinc717_export_options")]
		public Arinc717ExportParameterOptions Arinc717ExportParameterOptions = new Arinc717ExportParameterOptions();

		[JsonProperty("cdf_export_options")]
		public CDFExportParameterOptions CDFExportParameterOptions = new CDFExportParameterOptions();

		public TranslationBase()
		{
			// Arinc429Translation derives from AnalogTranslation, so it is tested first.
			Type = this is Arinc429Translation ? "ARINC429"
				: this is Arinc717Translation ? "ARINC717"
				: this is AnalogTranslation ? "ANALOG"
				: this is DigitalTranslation ? "DIGITAL"
				: null;
		}
	}
}
