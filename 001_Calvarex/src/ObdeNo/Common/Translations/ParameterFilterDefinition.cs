/*
 * Abstract base for per-parameter filters, holding the type string and a before-transformation
 * flag that defaults to true.
 */
using Calvarex.ObdeNo.Common.Processing;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations
{
	public abstract class ParameterFilterDefinition
	{
		[JsonProperty("parameter_filter_type")]
		public string FilterType = "";

		[JsonProperty("before_transfromation")]
		public bool BeforeTransformation = true;

		protected ParameterFilterDefinition(string type)
		{
			FilterType = type;
		}

		/// <summary>
		/// Does nothing here, so a subclass that does not override it leaves the data unchanged.
		/// </summary>
		public virtual void ApplyFilter(FlightData2 data, string key)
		{

		}
	}
}
