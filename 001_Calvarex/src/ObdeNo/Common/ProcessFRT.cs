using System;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common
{
	/// <summary>
	/// Fix firmware reported times in ION log entries
	/// </summary>
	public class ProcessFRT
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="data">ObdeNo log(s) retrieved in previous step</param>
		/// <param name="oldObdeNo">True if parsing logs recevied from old IO-Node firmware (earlier than 0.8.7.7)</param>
		public ProcessFRT(List<ION100Log> data, bool oldObdeNo)
		{
			// The list is held by reference, so every later step edits the caller's entries in
			// place, including removals.
			iodata_ = data;
			oldObdeNo_ = oldObdeNo;
		}

		/// <summary>
		/// Adjust log entries timestamps in IO-Node log(s) based on firmware recorded times for events
		/// </summary>
		/// <returns></returns>
		public bool CalcTimeByFRT()
		{
			// At least two entries are needed because later steps compare neighbours and the main
			// pass stops one short of the end.
			if (iodata_ == null || iodata_.Count < 2) { return false; }

			// Keeps the raw tick value before wrapping and corruption fixes change normFrt, so
			// warnings can report the original reading.
			for (int i = 0; i < iodata_.Count; i++)
			{
				iodata_[i].debugfrt = iodata_[i].normFrt;
			}

			// Order matters: the corrupt start value must be fixed before wrap detection, or a
			// large first value would look like a wrap.
			FixCorruptFRT();				// Fix any corrupt data. Some firmware versions fail to set the value correclty
			DumpDuplicateGPS();				// Dump any duplicate GPS events. 
			if (!oldObdeNo_) { RemoveFRTWrapping(); }                // Remove firmware clock wrapping

			// Runs after duplicate removal so that each entry takes its time from a GPS entry that
			// survives.
			InitEachLogsTime();				// Initialize time for each log entry based on nearest timestamped GPS entry

			int gpsEntry = -1;		 
			// A GPS entry with time_tMs of zero carries no usable time and is skipped.
			for (int i = 0; i < iodata_.Count && gpsEntry < 0; i++)		// LOCATE FIRST GOOD GPS TIMESTAMP
			{
				if (iodata_[i].time_tMs != 0 && iodata_[i].GetType() == typeof(IONGpsLog))
				{
					gpsEntry = i;
				}
			}

			if (gpsEntry < 0)				// Error
			{
				for (int i = 0; i < iodata_.Count; i++)		// LOCATE FIRST RTC
				{
					if (iodata_[i].GetType() == typeof(RealTimeClock))
					{
						return CalcTimeByRealTimeClock(i);
					}
				}
			}

			if (gpsEntry < 0)				// Error
			{
					Logger.Warn("Unable to locate a good GPS timestamp (or RTC) in the latest file(s)");
				return false;
			}

			long lastGoodTimeFrt = iodata_[gpsEntry].normFrt;
			// Each non-GPS entry gets the GPS time from InitEachLogsTime plus 10 ms per tick since
			// that GPS entry. For example, 37 ticks after a GPS fix adds 370 ms. The last entry is
			// never adjusted.
			for (int i = gpsEntry + 1; i < iodata_.Count - 1; i++)
			{
				if (iodata_[i].GetType() == typeof(IONGpsLog))
				{
					lastGoodTimeFrt = iodata_[i].normFrt;

					continue;
				}

				long deltaFrt = (iodata_[i].normFrt - lastGoodTimeFrt) * 10;
				iodata_[i].time_tMs += deltaFrt;

				// same as above, but for ARINC 429 compact messages
				if (iodata_[i].GetType() == typeof(Arinc429Compact))
				{
					Arinc429Compact acompact = iodata_[i] as Arinc429Compact;
					// Each compact message holds four sample tick stamps. Each one is placed back
					// from the message time by its tick distance, so a stamp 5 ticks earlier lands
					// 50 ms before time_tMs.
					for (int j = 0; j < 4; j++) 
					{
							long deltaFrtCompact = (acompact.normFrt - acompact.timestamps[j]) * 10;
							acompact.timestamps_ms[j] = acompact.time_tMs - deltaFrtCompact;
					}
					// Like other entries, a compact message leaves the last GPS entry as the
					// reference for the entries that follow it.
				}
			}
			return true;
		}

		/// <summary>
		/// Fixes firmware bug recording the wrong value for conversion of FRT ticks to milliseconds
		/// </summary>
		private void FixCorruptFRT()
		{
			if (iodata_ == null || iodata_.Count <= 1) return;
			if (iodata_[0].GetType() != typeof (IONStartLog)) return;
			// Only a start entry whose ticks exceed the next entry's is clamped down to them, so
			// ticks never go backwards at the start.
			if (iodata_[0].normFrt > iodata_[1].normFrt) iodata_[0].normFrt = iodata_[1].normFrt;
		}

		/// <summary>
		/// Removes some duplicate GPS (GGA) messages 
		/// </summary>
		private void DumpDuplicateGPS()
		{
			IONGpsLog lastGps = null;
			// Removing an entry and then continuing still increments i, so the entry that slides
			// into the removed slot is not examined.
			for (int i = 0; i < iodata_.Count; i++)
			{
				if (iodata_[i].GetType() == typeof(IONGpsLog))
				{
					if (lastGps == null)
					{
						lastGps = iodata_[i] as IONGpsLog;
					}
					else
					{
						IONGpsLog gps = iodata_[i] as IONGpsLog;
						// A GPS entry whose time does not advance past the last kept one is
						// dropped.
						if (gps.time_tMs <= lastGps.time_tMs)
						{
							iodata_.RemoveAt(i);
							continue;
						}

						// Same-position fixes are dropped only while moving faster than 10.
						// Stationary repeats are kept for their timestamps.
						if (gps.speed > 10)		// Do not remove stopped moving messages (timestamp)
						{
							if (gps.calbefen == lastGps.calbefen && gps.longitude == lastGps.longitude)
							{
								iodata_.RemoveAt(i);
								continue;
							}
						}

						lastGps = gps;
					}
				}
			}
		}

		/// <summary>
		/// Timestamp all log entries with(in) 100ms of nearest GPS (or RTC if no GPS)
		/// </summary>
		private void InitEachLogsTime()
		{
			if (iodata_ == null || iodata_.Count == 0) { return; }
			int firstGpsIndex = -1;
			long lastGoodTime = 0;

			for (int i = 0; i < iodata_.Count; i++)
			{
				if (iodata_[i].GetType() == typeof(IONGpsLog))
				{
					lastGoodTime = iodata_[i].time_tMs;
					if (firstGpsIndex < 0)
					{
						firstGpsIndex = i;
					}
					continue;
				}

				// Entries before the first GPS entry, or after a GPS entry with zero time, keep
				// their existing time in this pass.
				if (lastGoodTime > 0)
				{
					iodata_[i].time_tMs = lastGoodTime;
				}
			}

			if (firstGpsIndex > -1)
			{
				long utime = iodata_[firstGpsIndex].time_tMs;
				long ufrt = iodata_[firstGpsIndex].normFrt;
				// Entries before the first GPS entry are back-dated from it at 10 ms per tick.
				for (int i = firstGpsIndex - 1; i >= 0; i--)
				{
					long delta = (ufrt - iodata_[i].normFrt ) * 10;
					iodata_[i].time_tMs = utime - delta;
				}
			}
		}

		/// <summary>
		/// Calculates log timestamps using RTC entries
		/// </summary>
		/// <param name="rtcIndex">Index of the RTC ION log</param>
		/// <returns></returns>
		private bool CalcTimeByRealTimeClock(int rtcIndex)
		{
			FillRtcAndTimes();
			long frt = iodata_[rtcIndex].normFrt;
			// Entries after the RTC entry add their tick distance from the latest RTC entry to the
			// RTC-based time from FillRtcAndTimes. The last entry is skipped.
			for (int i = rtcIndex + 1; i < iodata_.Count - 1; i++)
			{
				if (iodata_[i].GetType() == typeof(RealTimeClock))
				{
					frt = iodata_[i].normFrt;
					continue;
				}
				long deltaTime = (iodata_[i].normFrt - frt) * 10;
				iodata_[i].time_tMs += deltaTime;					
			}
			long rtcTimeMs = iodata_[rtcIndex].time_tMs;
			frt = iodata_[rtcIndex].normFrt;
			// Entries before the RTC entry are overwritten by back-dating from it at 10 ms per
			// tick.
			for (int i = rtcIndex - 1; i >= 0 ; i--)
			{
				long deltaTime = (frt - iodata_[i].normFrt) * 10;
				iodata_[i].time_tMs = rtcTimeMs - deltaTime;
			}
		
			return true;
		}

		/// <summary>
		/// Fills log timestamps using RTCs
		/// </summary>
		private void FillRtcAndTimes()
		{
			long previousTime = 0;

			for (int i = 0; i < iodata_.Count; i++)
			{
				ION100Log ioLog = iodata_[i];
				if (ioLog.GetType() == typeof(RealTimeClock))
				{
					// new_time_t is in seconds and is converted to milliseconds. Entries after an
					// RTC entry inherit its time until the next RTC entry; entries before the
					// first one get 0.
					previousTime = (ioLog as RealTimeClock).new_time_t * 1000L;
					iodata_[i].time_tMs = previousTime;
				}
				else
				{
					ioLog.time_tMs = previousTime;
				}
			}
		}

		/// <summary>
		/// Adjusts data when the firmware clock wraps, and runs out of bits
		/// </summary>
		private void RemoveFRTWrapping()
		{
			// Walks backwards so each wrap shifts every later entry, including those already
			// shifted by later wraps.
			for (int i = iodata_.Count - 1; i > 0; i--)
			{
				if(iodata_[i - 1].normFrt > iodata_[i].normFrt)
				{
					// A drop from a value well below the 16-bit top is logged, because a real wrap
					// should occur close to 65536.
					if (iodata_[i - 1].normFrt < 55000) { Logger.Warn("Possible firmware bug - FRT wrapping at " + iodata_[i - 1].debugfrt); }                       
					FixWrapping(i);      
				}
			}
		}

		/// <summary>
		/// Adjusts timestamps, due to clock wrapping
		/// </summary>
		/// <param name="i">Location of wrapping in log entries</param>
		private void FixWrapping(int i)
		{
			for ( ; i < iodata_.Count; i ++)
			{
				// Adds 65536 to all later entries, so a later entry's distance from the entry
				// before the wrap counts the ticks across the rollover.
				iodata_[i].normFrt += 65536;
				// same as above ^, but for ARINC 429 compact messages
				if (iodata_[i].GetType() == typeof (Arinc429Compact))
				{
					Arinc429Compact acompact = iodata_[i] as Arinc429Compact;
					for (int j = 0; j < 4; j++)
					{
						// Compares against normFrt after it has been shifted, so every unshifted
						// stamp at or below the new value is shifted too.
						if (acompact.timestamps[j] <= iodata_[i].normFrt) 
						{
							acompact.timestamps[j] += 65536;
						}
					}
				}
			}
		}

		/// <summary>
		/// These test hooks expose private steps without running the full CalcTimeByFRT sequence.
		/// </summary>
		public void TestFixCorruptFRT()
		{
			FixCorruptFRT();
		}

		public void TestRemoveFRTWrapping()
		{
			RemoveFRTWrapping();
		}

		private List<ION100Log> iodata_ = new List<ION100Log>();
		private bool oldObdeNo_ = false;
	}
}
