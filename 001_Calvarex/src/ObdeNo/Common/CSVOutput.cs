/*
 * Writes recorder logs as CSV text through Util's export calls, keeping the order of the input
 * list. Each section writes a header row, then one row for each record whose runtime type matches
 * exactly. Each row begins with an event label and a Date, Time, ms timestamp from
 * ExportTimestamp. DumpAnalogsDigitals2File opens the export itself with StartExportAppend and
 * closes it with CloseExporter. The other methods call only ExportAppend and leave opening and
 * closing to their callers.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace Calvarex.ObdeNo.Common
{
    public class CSVOutput
    {
        private void DumpAnalogsDigitals2File(string filename, List<ION100Log> iodata)
        {
            Util.StartExportAppend(filename);

            Util.ExportAppend("Analogs\r\n");
            for (int x = 0; x < iodata.Count; x++)
            {
                if (iodata[x].GetType() == typeof(AnalogUpdate))
                {
                    AnalogUpdate au = (AnalogUpdate)iodata[x];
                    ExportTimestamp("", au.time_tMs);

                    // Analog channels are read from index 1 upward; index 0 is never written.
                    for (int i = 1; i < AnalogUpdate.NUMVALUES; i++)
                    {
                        Util.ExportAppend("," + au.analogs[i].ToString());
                    }
                    Util.ExportAppend("\r\n");
                }
            }
            Util.ExportAppend("\r\n");
            Util.ExportAppend("Digitals\r\n");
            for (int x = 0; x < iodata.Count; x++)
            {
                if (iodata[x].GetType() == typeof(DigitalUpdate))
                {
                    DigitalUpdate du = (DigitalUpdate)iodata[x];
                    ExportTimestamp("", du.time_tMs);

                    // The inputs are rendered as a 13-character binary string and written from its
                    // last character backwards, so the least significant bit comes first; e.g.
                    // inputs = 5 gives "0000000000101" and a row of 1,0,1,0 followed by zeros.
                    string result = Convert.ToString((int)du.inputs, 2).PadLeft(13, '0');

                    for (int i = 12; i >= 0; i--)
                    {
                        Util.ExportAppend("," + result[i].ToString());
                    }
                    Util.ExportAppend("\r\n");

                }
            }
            Util.CloseExporter();
        }

        #region Export Misc functions

        private void ExportDataMisc(List<ION100Log> iodata, bool debug, bool gps, bool system, bool state)
        {
            // With every flag false, nothing at all is written.
            if (!debug && !gps && !system && !state) return;

            if (system)
                Util.ExportAppend("System,Date,Time,ms,Serial No.,\r\n");

            if (system)
            {
                // Only the first IONStartLog is exported, and its serial is printed in
                // hexadecimal.
                for (int i = 0; i < iodata.Count; i++)
                {
                    if ((iodata[i].GetType() == typeof(IONStartLog) && system))
                    {
                        IONStartLog rl = (IONStartLog)iodata[i];

                        ExportTimestamp("System,", rl.time_tMs);
                        Util.ExportAppend(rl.serial.ToString("X") + ",\r\n");
                        break;
                    }
                }
            }

            if (state)
            {
                Util.ExportAppend("\r\nState,Date,Time,ms, FSM Type ID, Last Branch, FSM CRC High, FSM CRC Low, Base Address, Previous Branch, Next Branch, Trigger 1, Trigger Mod 1, Joiner 1, Trigger 2, Trigger Mod 2, Joiner 2, Trigger 3, Trigger Mod 3, Action 1, Action Mod 1, Action 2, Action Mod 2, Action 3, Action Mod 3,\r\n");
            }

            if (state)
            {
                for (int i = 0; i < iodata.Count; i++)
                {
                    if (iodata[i].GetType() == typeof(IONStateChng))
                    {
                        IONStateChng sc = (IONStateChng)iodata[i];
                        ExportTimestamp("State,", sc.time_tMs);
                        // Bytes 4 and 5 are joined big-endian into one column, e.g. 0x12 and 0x34
                        // give 4660; each of the other bytes from 0 to 21 gets its own column.
                        Util.ExportAppend(sc.bytes[0].ToString() + "," + sc.bytes[1].ToString() + "," + sc.bytes[2].ToString() + "," + sc.bytes[3].ToString() + "," + ((sc.bytes[4] << 8) | sc.bytes[5]).ToString() + "," + sc.bytes[6].ToString() + "," + sc.bytes[7].ToString() + "," + sc.bytes[8].ToString() + "," + sc.bytes[9].ToString() + "," + sc.bytes[10].ToString() + "," + sc.bytes[11].ToString() + "," + sc.bytes[12].ToString() + "," + sc.bytes[13].ToString() + "," + sc.bytes[14].ToString() + "," + sc.bytes[15].ToString() + "," + sc.bytes[16].ToString() + "," + sc.bytes[17].ToString() + "," + sc.bytes[18].ToString() + "," + sc.bytes[19].ToString() + "," + sc.bytes[20].ToString() + "," + sc.bytes[21].ToString() + ",\r\n");
                    }
                }
            }

            if (gps)
            {
                Util.ExportAppend("\r\nGPS,Date,Time,ms,Calbefen,Longitude,Altitude,Speed,Heading,HDOP\r\n");
            }

            if (gps)
            {
                for (int i = 0; i < iodata.Count; i++)
                {
                    if ((iodata[i].GetType() == typeof(IONGpsLog) && gps))
                    {
                        IONGpsLog g = (IONGpsLog)iodata[i];

                        ExportTimestamp("GPS,", g.time_tMs);
                        Util.ExportAppend(g.calbefen.ToString() + "," + g.longitude.ToString() + "," + g.altitude.ToString() + "," +
                            g.speed.ToString() + "," + g.head.ToString() + "," + g.hdop.ToString() + ",");

                        Util.ExportAppend("\r\n");
                    }
                }
            }

            if (debug)
            {
                Util.ExportAppend("\r\nDebug,Date,Time,ms,Text,\r\n");
            }

            if (debug)
            {
                for (int i = 0; i < iodata.Count; i++)
                {
                    if ((iodata[i].GetType() == typeof(IONDebugLog) && debug))
                    {
                        IONDebugLog d = (IONDebugLog)iodata[i];

                        ExportTimestamp("Debug,", d.time_tMs);
                        // The text is written as is, without quoting.
                        Util.ExportAppend(d.text + ",");

                        Util.ExportAppend("\r\n");
                    }
                }
            }
        }

        private void ExportAccel(List<ION100Log> iodata)
        {
            // The builder is still empty here, so the header is followed only by a line break;
            // afterwards the builder collects one accel row at a time and is replaced after each
            // row.
            StringBuilder line = new StringBuilder();
            Util.ExportAppend("\r\nEvent,Date,Time,ms,Xfil,Yfil,Zfil,Xraw,Yraw,Zraw");
            Util.ExportAppend(line.ToString() + "\r\n");
            line = new StringBuilder();
            for (int i = 0; i < iodata.Count; i++)
            {
                if (iodata[i].GetType() == typeof(AccelUpdate))
                {
                    AccelUpdate au = (AccelUpdate)iodata[i];
                    ExportTimestamp("Accel,", au.time_tMs);

                    for (int j = 0; j < au.values.Length; j++)
                    {
                        // Every value gets a trailing comma, including the last one.
                        line.Append(au.values[j].ToString() + ",");
                    }
                    Util.ExportAppend(line.ToString() + "\r\n");
                    line = new StringBuilder();
                }
            }
        }

        #endregion

        #region Export Analog functions

        public void ExportAnalog(List<ION100Log> iodata, FieldNames names)
        {
            Util.ExportAppend("\r\nEvent,Date (UTC),Time,ms,");
            Util.ExportAppend(names.analog1 + "," + names.analog2 + "," + names.analog3 + "," + names.analog4 + "," + names.analog5 + "," + names.analog6 + "," + names.analog7 + "," + names.analog8 + "\r\n");

            for (int i = 0; i < iodata.Count; i++)
            {
                if (iodata[i].GetType() == typeof(AnalogUpdate))
                {
                    AnalogUpdate a = (AnalogUpdate)iodata[i];
                    ExportTimestamp("Analog Update,", a.time_tMs);

                    // Values come from indexes 1 to 8, matching the column names analog1 to
                    // analog8; index 0 is not exported.
                    Util.ExportAppend(a.analogs[1].ToString() + "," + a.analogs[2].ToString() + "," + a.analogs[3].ToString() + "," +
                        a.analogs[4].ToString() + "," + a.analogs[5].ToString() + "," + a.analogs[6].ToString() + ","
                        + a.analogs[7].ToString() + "," + a.analogs[8].ToString() + "\r\n");
                }
            }
        }

        #endregion

        #region Export Digital functions

        public void ExportDigital(List<ION100Log> iodata, FieldNames names)
        {
            Util.ExportAppend("\r\nEvent,Date (UTC),Time,ms,Input 1, Input 2, Input 3, Input 4, Input 5, Input 6, Input 7, Input 8\r\n");

            for (int i = 0; i < iodata.Count; i++)
            {
                if (iodata[i].GetType() == typeof(DigitalUpdate))
                {
                    DigitalUpdate d = (DigitalUpdate)iodata[i];
                    ExportTimestamp("Digital I/O,", d.time_tMs);

                    Util.ExportAppend("\r\n");
                }
            }
        }

        private string FormatDigital(bool mask, bool val)
        {
            if (val)
                return "1,";
            else
                return "0,";
        }
        #endregion

        #region Export Timestamp functions

        private void ExportTimestamp(long time_t, int ms)
        {
            // Treats time_t as seconds since the Unix epoch and writes date and time in a single
            // space-separated column, with ms as a separate column.
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(time_t);
            Util.ExportAppend(baseTime.ToString("yyyy-MM-dd HH:mm:ss") + "," + ms.ToString() + ",");
        }

        private void ExportTimestamp(string name, long time_tms)
        {
            try
            {
                // Splits milliseconds since the Unix epoch into whole seconds and a remainder;
                // e.g. 1000123456789 gives 1000123456 s and 789 ms. Here date and time are
                // separated by a comma so they fill the Date and Time columns.
                long secs = time_tms / 1000;
                long ms = time_tms - secs * 1000;
                // A negative input gives a negative remainder (e.g. -1500 becomes -1 s and -500
                // ms), which the DateTime constructor rejects. The exception is logged below, and
                // that row then gets no timestamp columns.
                DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0, (int)ms).AddSeconds(secs);
                Util.ExportAppend(name + baseTime.ToString("yyyy-MM-dd,HH:mm:ss,") + ms.ToString() + ",");
            }
            catch (Exception e)
            {
                Logger.Error("bad data in ExportTimestamp() " + time_tms.ToString() + " " + e.Message);
            }
        }

        #endregion

    }
}
