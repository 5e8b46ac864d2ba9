/*
 * Extracts the raw bytes carried by port-data log entries for one port (A, B or C) and writes them
 * back to back in log order. Init picks the port from the export format. Write streams the
 * matching entries of each FlightData2, while WritePortData does the same for a list of logs into
 * a file in one step.
 */
using System.Collections.Generic;
using System.IO;
using Calvarex.ObdeNo.Common.Utilities.LibraryManagement;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Translations;

namespace Calvarex.ObdeNo.Common.Output
{
    /// <summary>
    /// Exports the port data from flight data records.
    /// Port A, Port B and Port C are possible.
    /// </summary>
    public class PortOutputWriter : StreamingWriter
    {
        public override void Init(ExporterFactory.ExportFormat format, TranslationTemplate template, long startUtc = 0, long endUtc = 0, int? sampleRateHz = null)
        {
            base.Init(format, template, startUtc, endUtc, sampleRateHz);

            // Only the three port formats are accepted and any other format throws, so
            // PreferredExtension yields portA, portB or portC.
            switch (format)
            {
                case ExporterFactory.ExportFormat.PORT_A: mPort = "A"; break;
                case ExporterFactory.ExportFormat.PORT_B: mPort = "B"; break;
                case ExporterFactory.ExportFormat.PORT_C: mPort = "C"; break;
                default: throw new System.InvalidOperationException(string.Format("Format type {0} is invalid for PortOutputWriter.", format));
            }

            
        }

        /// <summary>
        /// Extension based on which port type is selected.
        /// </summary>
        public override string PreferredExtension { get { return "port" + mPort; } }

        /// <summary>
        /// Appends each matching entry's raw bytes, as WritePortData does.
        /// </summary>
        public override void Write(FlightData2 data)
        {
            foreach (ION100Log log in data.Logs)
            {
                PortDataEntry entry = log as PortDataEntry;
                // An entry counts only if it is a PortDataEntry whose message type is the chosen
                // port's input.
                if (entry != null && entry.logType == GetFilter(mPort))
                {
                    BinaryWriter.Write(entry.data);
                }
            }
        }

        /// <summary>
        /// Gathers all matching bytes in memory, then creates or overwrites the file with them in
        /// one call.
        /// </summary>
        public static void WritePortData(string filename, string port, List<ION100Log> logs)
        {
            IONODEMESSAGES type = GetFilter(port);
            List<byte> dataFlow = new List<byte>();

            foreach (var log in logs)
            {
                if (log.logType == type && log is PortDataEntry)
                { 
                    dataFlow.AddRange((log as PortDataEntry).data);
                }
            }
            File.WriteAllBytes(filename, dataFlow.ToArray());
        }

        private static IONODEMESSAGES GetFilter(string port)
        {
            // The letter is compared case-insensitively, and anything other than A, B or C falls
            // back to port A input.
            if (port.ToUpper().Equals("A"))
                return IONODEMESSAGES.PORT_A_INPUT;
            else if (port.ToUpper().Equals("B"))
                return IONODEMESSAGES.PORT_B_INPUT;
            else if (port.ToUpper().Equals("C"))
                return IONODEMESSAGES.PORT_C_INPUT;
            else
                return IONODEMESSAGES.PORT_A_INPUT;

        }


        /// <summary>
        /// Port letter used by Write and PreferredExtension; it is A until Init sets it.
        /// </summary>
        private string mPort = "A";

        
    }
}
