using System.Collections.Generic;
using System.Linq;

namespace Calvarex.ObdeNo.Common.Processing
{
	/// <summary>
	/// A unit's logs for one job, in time order, with the span and the firmware they came from.
	/// </summary>
	public class ObdeNoData
	{
		public List<ION100Log> Logs { get; private set; }
		public long Start { get; private set; }
		public long End { get; private set; }
		public int FWMajor { get; private set; }
		public int FWBuild { get; private set; }
		public bool ADXL355Present { get; private set; }

		public ObdeNoData(List<ION100Log> logs)
		{
			Logs = logs.OrderBy(log => log.time_tMs).ToList();
			if (Logs.Count > 0)
			{
				Start = Logs[0].time_tMs;
				End = Logs[Logs.Count - 1].time_tMs;
			}
			foreach (var startLog in Logs.OfType<IONStartLog>())
			{
				FWMajor = startLog.major;
				FWBuild = startLog.firmware;
			}
			ADXL355Present = Logs.Any(log => log is AttitudeStartLog || log.logType == IONODEMESSAGES.ADXL355);
		}
	}
}
