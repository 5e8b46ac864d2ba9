using System;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common;

namespace Calvarex.ObdeNo.Common.Utilities
{
    /// <summary>
    /// Take the FRT for each log entry, "normalize" it (bit shift), and "unwrap" them via repeated
    /// observation and lookup in a sane time that came from either FW2 or FW3. (FW2/FW3 have different normalize constants and uptime counter frequencies.)
    /// </summary>
    public class ProcessFRT2
    {
        private bool mRequireTimeFix = true;
        private List<long> mUnwrappedFRTList = new List<long>();
        private bool mFW2;

        /// <summary>
        /// Unwraps the 16-bit free-running counter, then fills in time_tMs for every log from the
        /// first GPS fix after about the year 2000, working both backward and forward. FW2 counts
        /// in 1 ms ticks, anything else in 0.1 ms.
        /// </summary>
        public void Process(List<ION100Log> logs, bool fw2 = false)
        {
            mFW2 = fw2;
            
            UnwrapFRT(logs);
            int timeSourceIndex = FirstTimeIndex(logs);
            if(timeSourceIndex != -1)
            {
                ReconcileBack(logs, timeSourceIndex);
                ReconcileForward(logs, timeSourceIndex);
            }
            else
            {
                // Without a GPS fix, times are only relative to whatever time_tMs the first log
                // already has.
                mRequireTimeFix = false;
                ReconcileForward(logs, 0);
            }

            SetArinc429Timestamps(logs);
        }

        /// <summary>
        /// Manually changes the arinc 429 log timestamps based on the
        /// compact log messages.
        /// </summary>
        /// <param name="logs"></param>
        private void SetArinc429Timestamps(List<ION100Log> logs)
        {
            foreach (var log in logs)
            {
                Arinc429Compact logComp = log as Arinc429Compact;
                if (logComp != null)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // A per-word stamp greater than the log's own counter is taken to be from
                        // before a wrap and is stored as a negative offset. Example: a stamp of
                        // 65000 becomes -536.
                        if (logComp.normFrt - logComp.timestamps[i] < 0)
                            logComp.timestamps[i] = (65535 + 1 - logComp.timestamps[i]) * -1;
                    }
                    
                }
            }
        }


        private void UnwrapFRT(List<ION100Log> logs)
        {
            mUnwrappedFRTList = new List<long>();
            long wrapAmount = 0;
            long lastFrt = -1;
            bool wrapIsActive = false;
            foreach(var log in logs)
            {
                if(log is IONGpsLog && (log as IONGpsLog).time_tMs == 1426888134000)
                {
                    Logger.Warn("its here");
                }

                // Check whether there has been a wraparound.
                // Set it up so that the current log is a couple clycles earlier than the last log.
                // This calculation will only hold for a specified time (aka calculate the
                //  active wrap-amount-to-add-on until we enter a region that requires a windback when
                //  we need to set it back down.
                if(!wrapIsActive && lastFrt > log.normFrt && log.normFrt < 5000 && lastFrt - log.normFrt > 2000)
                {
                    wrapAmount += 65536;
                    wrapIsActive = true;
                }

                long windBack = 0;
                if(wrapIsActive)
                {
                    // Watch for when the overflow regimes run next to each other. This is a problem, as
                    //  the overflow algorithm cannot tell which timestamp overflowed. by comparing against a bunch of execution cycles 
                    //  we can determine whether overflow has unset itself.
                    if(log.normFrt > 21845 && log.normFrt < 43690)
                    {
                        wrapIsActive = false;
                    }

                    // When an overflow is "Active", that means the frt is not wrapped, so we need to wind the value
                    // down or else the values will get out of order
                    windBack = (log.normFrt > 43690 ? 65536 : 0);
                }

                log.debugfrt = log.normFrt + wrapAmount - windBack;
                mUnwrappedFRTList.Add(log.debugfrt);
                lastFrt = log.normFrt;
            }
        }

        private int FirstTimeIndex(List<ION100Log> logs)
        {
            // Milliseconds at roughly the start of 2000; GPS times below this count as unset.
            long time2k = 946080000000;

            for(int i = 0; i < logs.Count; i++)
            {
                if(IsTimeLog(logs[i]) && logs[i].time_tMs > time2k) return i;
            }
            return -1;
        }

        private bool IsTimeLog(ION100Log log)
        {
            return (log is IONGpsLog);
        }

        private void ReconcileBack(List<ION100Log> logs, int index)
        {
            int lastTimeIndex = index;
            // Every earlier log is reconciled, GPS entries included, all against the one fix.
            for(int i = index - 1; i >= 0; i--)
            {
                logs[i].time_tMs = Reconcile(logs, lastTimeIndex, i);
            }
        }

        private void ReconcileForward(List<ION100Log> logs, int index)
        {
            int lastTimeIndex = index;
            for(int i = index + 1; i < logs.Count; i++)
            {
                // Going forward, GPS logs keep their own times while the others are derived from
                // the first fix only, not from the most recent one.
                if(!IsTimeLog(logs[i]))
                {
                    logs[i].time_tMs = Reconcile(logs, lastTimeIndex, i);
                }
            }
        }

        private long Reconcile(List<ION100Log> logs, int timeSource, int timeDestination)
        {
            if(mRequireTimeFix && !IsTimeLog(logs[timeSource]))
            {
                throw new ApplicationException("timeSource must be a log entry that can be used as a time fix. (GPS or RTC for example)");
            }

            // Get the "Normalized FRT" all these log times are expressed in
            long srcFrt = mUnwrappedFRTList[timeSource];
            long deltaFrt = mUnwrappedFRTList[timeDestination] - srcFrt;

            // FW2 execution cycle = 1 ms
            // FW3 execution cycle = 0.1 ms
            return logs[timeSource].time_tMs + (this.mFW2 ? deltaFrt : deltaFrt / 10);
        }
    }
}
