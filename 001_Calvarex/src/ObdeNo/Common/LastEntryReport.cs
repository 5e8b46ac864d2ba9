/*
 * Builds a fixed-width text status table for one device from its log entries. For each subsystem,
 * the table shows whether an entry of that type exists, and values from the most recent one.
 * Report first passes the entries to Arinc717Cleaner. GetLastEntry then picks the latest entry of
 * each exact type, GetArinc429Count counts ARINC 429 traffic per channel, and all ARINC 717
 * entries go to ArIncParser, whose hex dump is kept in debug_. Calbefen and Longitude are set only
 * while Report runs, so they stay null until Report has seen a GPS entry with hdop below 5.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Calvarex.ObdeNo.Common.Utilities;

namespace Calvarex.ObdeNo.Common
{
    public class LastEntryReport
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public string debug_ = string.Empty;

        private string serial_;
        private List<ION100Log> entries_;
        private double? mCalbefen;
        private double? mLongitude;
        
        public LastEntryReport(string esn, List<ION100Log> logEntries)
        {
            serial_ = esn;
            entries_ = logEntries;
        }

        public string Report()
        {
            new Arinc717Cleaner().Clean(entries_);

            if (entries_ == null || entries_.Count == 0)
            {
                return "Serial: " + serial_ + Environment.NewLine + "No log entries in report.";
            }

            StringBuilder summary = new StringBuilder();

            // Derives the displayed serial by adding the number that Util.GetInt reads from
            // serial_ to 70040000, then subtracting 40000 when the sum exceeds 70080000. For
            // example, 123 gives 70040123, and 50000 gives 70090000, which becomes 70050000.
            int devesn = 70040000 + Util.GetInt(serial_);
            if (devesn > 70080000) { devesn -= 40000; }

            summary.Append("Serial: " + devesn.ToString() + " (" + serial_ + ")\r\n");

            IONStartLog startLog = GetLastEntry(typeof(IONStartLog)) as IONStartLog;            
            // The component firmware block is shown only when the latest start entry reports the
            // extra fields.
            if (startLog != null && startLog.startupHasAdditionalFields())
            {
                summary.Append("\r\nComponents:\r\n");
                summary.Append("\tIMU FW:  " + startLog.getIMUFirmwareV2() + "\r\n");
                summary.Append("\tUSB FW:  " + startLog.getVinculumFirmware() + "\r\n");
                summary.Append("\r\n");
            }

            summary.Append("Status Description:\r\n");
            summary.Append("\tActive:   Indicates data received\r\n");
            summary.Append("\tInactive: Indicates no data received\r\n");
            summary.Append("\tFault:    Indicates data received with errors\r\n\r\n");

            // This is the time the report is generated, not a time taken from the log.
            summary.Append("Test run at: " + DateTime.UtcNow.ToString(DateFormat) + " (UTC)\r\n");

			IONGpsLog gps = GetLastEntry(typeof(IONGpsLog)) as IONGpsLog;
            RealTimeClock rtc = GetLastEntry(typeof(RealTimeClock)) as RealTimeClock;
            AnalogUpdate analog = GetLastEntry(typeof(AnalogUpdate)) as AnalogUpdate;
            DigitalUpdate digital = GetLastEntry(typeof(DigitalUpdate)) as DigitalUpdate;
			Attitude attitude = GetLastEntry(typeof(Attitude)) as Attitude;
			StaticPressure sPressure = GetLastEntry(typeof(StaticPressure)) as StaticPressure;
			PitotPressure pPressure = GetLastEntry(typeof(PitotPressure)) as PitotPressure;

			summary.Append("|---------------|----------|-------------------------------------\r\n");
			summary.Append("| System        | Status   | Values\r\n");
			summary.Append("|---------------|----------|-------------------------------------\r\n");
            // GetActive returns eight-character strings, so the Status column stays aligned.
            summary.Append("| GPS           | " + GetActive(gps) + " | ");
			if (gps != null)
			{
				// time_tMs / 1000 is integer division, so milliseconds are dropped before
				// formatting.
				summary.Append(FormatTime(gps.time_tMs / 1000) + "\r\n");
                summary.Append("|               |          | Calbefen: " + gps.calbefen.ToString() + "\r\n");
                summary.Append("|               |          | Longitude: " + gps.longitude.ToString() + "\r\n");
                summary.Append("|               |          | Alt (m): " + gps.altitude.ToString() + "\r\n");
                summary.Append("|               |          | Speed (knots): " + gps.speed.ToString() + "\r\n");
                summary.Append("|               |          | Track:   " + gps.head.ToString() + "\r\n");
                // Only fixes with hdop below 5 set the Calbefen and Longitude properties, which
                // stay null otherwise.
                if (gps.hdop < 5) 
                {
                    mCalbefen = gps.calbefen;
                    mLongitude = gps.longitude;
                }
			}
            else
			{
				summary.Append("\r\n");
			}

            summary.Append("| RTC           | " + GetActive(rtc) + " | ");
            if (rtc != null)
            {
                summary.Append(FormatTime(rtc.time_tMs / 1000) + "\r\n");
            }
            else
            {
                summary.Append("\r\n");
            }

            // FormatAnalog(1) fills the first row and returns an empty string when analog is null.
            // The rows read analogs[1] to analogs[8]; index 0 is not shown.
            summary.Append("| Analog        | " + GetActive(analog) + " | " + FormatAnalog(1, analog) + "\r\n");
            if (analog != null)
			{
				summary.Append("|               |          | " + FormatAnalog(2, analog) + "\r\n");
				summary.Append("|               |          | " + FormatAnalog(3, analog) + "\r\n");
				summary.Append("|               |          | " + FormatAnalog(4, analog) + "\r\n");
				summary.Append("|               |          | " + FormatAnalog(5, analog) + "\r\n");
				summary.Append("|               |          | " + FormatAnalog(6, analog) + "\r\n");
				summary.Append("|               |          | " + FormatAnalog(7, analog) + "\r\n");
				summary.Append("|               |          | " + FormatAnalog(8, analog) + "\r\n");
			}

            // FormatDigital returns an empty string when no discrete entry exists, which leaves
            // the Values cell blank.
            summary.Append("| Discrete      | " + GetActive(digital) + " | " + FormatDigital(digital) + "\r\n");
            summary.Append("| IMU           | " + GetActive(attitude) + " | ");
            if (attitude != null)
            {
                summary.Append("Pitch (deg.): " + attitude.pitch.ToString() + "\r\n");
                summary.Append("|               |          | Roll (deg.): " + attitude.roll.ToString() + "\r\n");
                summary.Append("|               |          | Heading (deg.M): " + attitude.yaw.ToString() + "\r\n");
            }
            else
            {
                summary.Append("\r\n");
                // Adds an empty row so the IMU section is two lines tall even without data.
                summary.Append("|               |          | \r\n");
            }

			summary.Append("| Static Press. | " + GetActive(sPressure) + " | ");

			// A zero filtered_mPsi selects the centi-PSI fields. For example, filtered = 1470
			// gives 14.70 PSI for the altitude conversion; otherwise mPSI is used, so 14700 ×
			// 0.001 also gives 14.7 PSI.
			if (sPressure != null && sPressure.filtered_mPsi == 0)
			{
				summary.Append("Filtered: " + sPressure.filtered.ToString() + " cPSI\r\n");
				summary.Append("|               |          |           " + AviationCalculations.StaticPressureToFeet(sPressure.filtered * 0.01) + " ft\r\n");
				summary.Append("|               |          | Raw:      " + sPressure.instantaneous.ToString() + " cPSI\r\n");
				summary.Append("|               |          | Temp:     " + sPressure.temperature.ToString() + " C\r\n");
			}
			else if (sPressure != null)
			{
				summary.Append("Filtered: " + sPressure.filtered_mPsi.ToString() + " mPSI\r\n");
				summary.Append("|               |          |           " + AviationCalculations.StaticPressureToFeet(sPressure.filtered_mPsi * 0.001) + " ft\r\n");
				summary.Append("|               |          | Raw:      " + sPressure.instantaneous_mPsi.ToString() + " mPSI\r\n");
				summary.Append("|               |          | Temp:     " + sPressure.temperature.ToString() + " C\r\n");
			}
            else
			{
				summary.Append("\r\n");
			}

			summary.Append("| Pitot Press.  | " + GetActive(pPressure) + " | ");

			// Uses the same cPSI versus mPSI choice as static pressure, with the filtered PSI
			// converted to knots.
			if (pPressure != null && pPressure.filtered_mPsi == 0)
			{
                summary.Append("Filtered: " + pPressure.filtered.ToString() + " cPSI\r\n");
				summary.Append("|               |          |           " + AviationCalculations.PitotPressureToKnots(pPressure.filtered * 0.01) + " kts\r\n");
				summary.Append("|               |          | Raw:      " + pPressure.instantaneous.ToString() + " cPSI\r\n");
				summary.Append("|               |          | Temp:     " + pPressure.temperature.ToString() + " C\r\n");
			}
			else if (pPressure != null)
			{
                summary.Append("Filtered: " + pPressure.filtered_mPsi.ToString() + " mPSI\r\n");
				summary.Append("|               |          |           " + AviationCalculations.PitotPressureToKnots(pPressure.filtered_mPsi * 0.001) + " kts\r\n");
				summary.Append("|               |          | Raw:      " + pPressure.instantaneous_mPsi.ToString() + " mPSI\r\n");
				summary.Append("|               |          | Temp:     " + pPressure.temperature.ToString() + " C\r\n");
			}
            else
			{
                summary.Append("\r\n");
			}

            summary.Append("| ARINC 429-Ch1 | ");
            // ARINC 429 rows show only activity, based on a count of entries on channel 1 or 2,
            // with no values.
            if (GetArinc429Count(1) > 0)
            {
                summary.Append("Active   |\r\n");
            }
            else
            {
                summary.Append("Inactive |\r\n");   
            }

            summary.Append("| ARINC 429-Ch2 | ");
            if (GetArinc429Count(2) > 0)
            {
                summary.Append("Active   |\r\n");
            }
            else
            {
                summary.Append("Inactive |\r\n");
            }

            // All Arinc717 entries come before all Arinc717Rev2 entries in this list, whatever
            // their original order. ArIncParser may trim the list, and debug_ is set only when
            // entries exist.
            List<ION100Log> arinc = new List<ION100Log>();
            arinc.AddRange(GetEntries(typeof(Arinc717)));
            arinc.AddRange(GetEntries(typeof(Arinc717Rev2)));
            if (arinc.Count > 0) {
                debug_ = new ArIncParser().ParseSome717(arinc);
                summary.Append("| ARINC 573/717 | Active   |\r\n");
            } else {
                summary.Append("| ARINC 573/717 | Inactive |\r\n");
            }

			summary.Append("|---------------|----------|-------------------------------------");
            return summary.ToString();
        }

        /// <summary>
        /// Counts both the full and the compact ARINC 429 entry types whose channel matches.
        /// </summary>
        private int GetArinc429Count(int channel)
        {
            int count = 0;
            foreach (ION100Log entry in entries_)
            {
                Arinc429 arinc = entry as Arinc429;
                if (arinc != null && arinc.channel == channel)
                {
                    ++count;
                }

                Arinc429Compact compactArinc = entry as Arinc429Compact;
                if (compactArinc != null && compactArinc.channel == channel)
                {
                    ++count;
                }
            }

            return count;
        }

        /// <summary>
        /// Scans from the end, so the most recent entry wins. It matches exact runtime types only,
        /// so subclasses are not returned. Returns null when there is no match.
        /// </summary>
        private ION100Log GetLastEntry(Type type)
        {
            for (int i = entries_.Count - 1; i < entries_.Count && i >= 0; --i)
            {
                if (entries_[i].GetType() == type)
                {
                    return entries_[i];
                }
            }
            return null;
        }

		/// <summary>
		/// Returns the matching entries in log order, or an empty list when entries_ is null.
		/// </summary>
		public List<ION100Log> GetEntries(Type type) 
		{
			List<ION100Log> entries = new List<ION100Log>();
			if (entries_ == null) { return entries; }

			for (int i = 0; i < entries_.Count; i++)
			{
				if (entries_[i].GetType() == type)
				{
					entries.Add(entries_[i]);
				}
			}
			return entries;
		}

        private string FormatDigital(DigitalUpdate digital)
        {
            if (digital == null) { return string.Empty; }

            // Writes inputs in binary, padded to 13 digits, then reverses it so D1 (bit 0) is
            // leftmost. For example, inputs = 5 gives "0000000000101", shown as "1010000000000",
            // meaning D1 and D3 are set.
            string discrete = Convert.ToString((int)digital.inputs, 2).PadLeft(13, '0');
            discrete = new string(discrete.ToCharArray().Reverse().ToArray());
            return "D1-D13: " + discrete;
        }

        private string FormatAnalog(int index, AnalogUpdate analog)
        {
            if (analog == null) { return ""; }

            string str = "A" + index.ToString() + ": ";
            // Two decimals, then a unit letter from the channel type, for example "A3: 3.30V"; an
            // unlisted type gets "?".
            str += analog.analogs[index].ToString("0.00");
            switch (analog.analogTypes[index])
            {
                case (AnalogUpdate.AnalogTypeEnum.Current): 
                    str += "C"; 
                    break;
                case (AnalogUpdate.AnalogTypeEnum.Discrete): 
                    str += "D"; 
                    break;
                case(AnalogUpdate.AnalogTypeEnum.Voltage):
                    str += "V"; 
                    break;
                default:      
                    str += "?";
                    break;
            }
            return str;
        }

		private string FormatTime(long time_t)
		{
			// time_t is read as seconds since 1970-01-01 and labelled UTC.
			DateTime date = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(time_t);
			return "Time: " + date.ToString(DateFormat) + " (UTC)";
		}

        private string GetActive(ION100Log entry)
        {
            // The trailing spaces pad "Active" to the width of "Inactive".
            if (entry != null) { return "Active  "; }
            return "Inactive";
        }

        /// <summary>
        /// Uses the default DateTime format rather than DateFormat, and takes the RTC time from
        /// new_time_t instead of time_tMs.
        /// </summary>
        private void AddTimestamp(StringBuilder summary, IONGpsLog gps, RealTimeClock rtc)
        {
            if (gps != null)
            {
                 DateTime date = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(gps.time_tMs / 1000);
                 summary.Append("GPS Timestamp:\t" + date.ToString() + " (UTC)\r\n");
            }

            if (rtc != null)
            {
                DateTime date = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(rtc.new_time_t);
                summary.Append("RTC Timestamp:\t" + date.ToString() + " (UTC)\r\n");
            }
        }
        /// <summary>
        /// Null until Report finds a latest GPS entry with hdop below 5.
        /// </summary>
        public double? Calbefen
        {
            get { return mCalbefen; }
        }

        public double? Longitude
        {
            get { return mLongitude; }
        }
    }
}
