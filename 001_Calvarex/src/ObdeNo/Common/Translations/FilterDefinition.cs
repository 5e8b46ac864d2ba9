/*
 * Abstract base that stores a filter type string, which each subclass fixes through its
 * constructor with its FILTER_TYPE constant; the two GPS filter settings classes add tuning values
 * with defaults.
 */
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations
{
	public abstract class FilterDefinition
	{
		[JsonProperty("filter_type")]
		public string FilterType = "";

		protected FilterDefinition(string type)
		{
			FilterType = type;
		}
	}

	public class GpsDropoutFilterDefinition : FilterDefinition
	{
		public const string FILTER_TYPE = "GPS_DROPOUT";

		/// <summary>
		/// The defaults of 50.0 and 10.0 stay in place when the JSON omits these keys.
		/// </summary>
		[JsonProperty("max_speed_change")]
		public double MaxSpeedChangePerSecond = 50.0;

		[JsonProperty("recover_level")]
		public double RecoverLevel = 10.0;

		public GpsDropoutFilterDefinition() : base(FILTER_TYPE) { }
	}

	public class GpsPositionFilterDefinition : FilterDefinition
	{
		public const string FILTER_TYPE = "GPS_SMOOTHING";

		[JsonProperty("iterations")]
		public int Iterations = 2;

		public GpsPositionFilterDefinition() : base(FILTER_TYPE) { }
	}
}
