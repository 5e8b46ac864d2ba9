using System;
using System.Collections.Generic;
using System.Linq;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Translations;

namespace Calvarex.ObdeNo.Common.Filtering
{
	/// <summary>
	/// Builds the filter that a template-wide filter definition names.
	/// </summary>
	public static class FilterFactory
	{
		public static DataFilter CreateFilter(FilterDefinition definition)
		{
			if (definition is GpsDropoutFilterDefinition)
				return new GpsDropoutFilter((GpsDropoutFilterDefinition)definition);
			if (definition is GpsPositionFilterDefinition)
				return new GpsPositionFilter((GpsPositionFilterDefinition)definition);
			throw new ArgumentException("Unknown filter type " + definition.FilterType);
		}
	}

	public abstract class DataFilter
	{
		public abstract void FilterData(FlightData2 data);
	}

	/// <summary>
	/// Blanks the GPS samples of a dropout: from a fall in ground speed faster than
	/// MaxSpeedChangePerSecond until the speed is back within RecoverLevel of the speed before it.
	/// </summary>
	public class GpsDropoutFilter : DataFilter
	{
		private readonly GpsDropoutFilterDefinition mDefinition;

		public GpsDropoutFilter(GpsDropoutFilterDefinition definition)
		{
			mDefinition = definition;
		}

		public override void FilterData(FlightData2 data)
		{
			TimingGroup gps = data.GetTimingGroupByKey("GPS_SPD");
			if (gps == null)
				return;
			List<double?> speeds = gps.Values["GPS_SPD"];
			int last = -1;
			for (int i = 0; i < speeds.Count; i++)
			{
				if (!speeds[i].HasValue)
					continue;
				if (last >= 0)
				{
					double seconds = Math.Max(gps.Timestamps[i] - gps.Timestamps[last], 1) / 1000.0;
					if ((speeds[i].Value - speeds[last].Value) / seconds < -mDefinition.MaxSpeedChangePerSecond)
					{
						double before = speeds[last].Value;
						for (; i < speeds.Count && !(speeds[i] >= before - mDefinition.RecoverLevel); i++)
						{
							foreach (List<double?> values in gps.Values.Values.Where(v => i < v.Count))
								values[i] = null;
						}
						if (i == speeds.Count)
							break;
					}
				}
				last = i;
			}
		}
	}

	/// <summary>
	/// Smooths the GPS track: each pass sets every inner position to the mean of itself and its
	/// neighbours.
	/// </summary>
	public class GpsPositionFilter : DataFilter
	{
		private readonly GpsPositionFilterDefinition mDefinition;

		public GpsPositionFilter(GpsPositionFilterDefinition definition)
		{
			mDefinition = definition;
		}

		public override void FilterData(FlightData2 data)
		{
			foreach (string key in new[] { "GPS_CALVAREX", "GPS_LON" })
			{
				TimingGroup gps = data.GetTimingGroupByKey(key);
				if (gps == null)
					continue;
				List<double?> values = gps.Values[key];
				for (int pass = 0; pass < mDefinition.Iterations; pass++)
				{
					List<double?> previous = values.ToList();
					for (int i = 1; i < values.Count - 1; i++)
					{
						if (previous[i - 1].HasValue && previous[i].HasValue && previous[i + 1].HasValue)
							values[i] = (previous[i - 1] + previous[i] + previous[i + 1]) / 3;
					}
				}
			}
		}
	}
}
