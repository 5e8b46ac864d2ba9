// Example: processes a short hand-made log set of one unit (GPS, analog input 1, ARINC 429 label 203)
// with template.json into CSV and FLIGHT3 files, and prints the CSV.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calvarex.Common.Utilities;
using Calvarex.ObdeNo.Common;
using Calvarex.ObdeNo.Common.REST;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Utilities.LibraryManagement;

namespace FlightDataExport
{
    /// <summary>
    /// Logger that writes each message to standard error with its level in front. Its project and
    /// close calls do nothing, so no log file is created.
    /// </summary>
    class ConsoleLogger : ILogger
    {
        public void Write(Logger.Level level, string message) { Console.Error.WriteLine(level + ": " + message); }
        public void SetSpecialProject(string project, bool addUniqueSuffix, bool suppressLoggingToFile) { }
        public void Close(bool rename) { }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            // Installed first, so log output from loading the template and from both export jobs
            // reaches the console.
            Logger.SetImplementation(new ConsoleLogger());
            // The output folder is the first argument, or "out" if there is none, and it is
            // created if missing.
            string folder = args.Length > 0 ? args[0] : "out";
            Directory.CreateDirectory(folder);

            var template = TranslationTemplate.Deserialize(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template.json")));
            TranslationTemplate.AddMissingDefaults(template);

            // Builds a 10-second window from a fixed millisecond start time. Each of the 10 steps
            // is one second, with the GPS, analog and ARINC records at 0, 100 and 200 ms into it;
            // for s = 3 that is start+3000, start+3100 and start+3200.
            long start = 1700000000000, end = start + 10000;
            var logs = new List<ION100Log>();
            for (int s = 0; s < 10; s++)
            {
                long t = start + s * 1000;
                logs.Add(new IONGpsLog { time_tMs = t, calbefen = 47.5 + s * 0.001, longitude = 8.25, altitude = 500 + 10 * s, speed = 60, hdop = 1 });
                var analog = new AnalogUpdate { time_tMs = t + 100 };
                analog.analogs[1] = 2.0f + s * 0.1f;
                logs.Add(analog);
                // 0x60000000 sets bits 29 and 30, the value goes into bit 11 and up, and 0xC1 is
                // the low byte. For s = 0, 1000 << 11 = 0x1F4000, so the word is 0x601F40C1.
                uint word = 0x60000000u | ((uint)(1000 + 30 * s) << 11) | 0xC1;   // label 203, 17-bit value
                // On a little-endian machine GetBytes gives the low byte first, so Reverse puts
                // the word high byte first, followed by one extra byte of 1.
                logs.Add(new Arinc429 { time_tMs = t + 200, channel = 1, payload = BitConverter.GetBytes(word).Reverse().Concat(new byte[] { 1 }).ToArray() });
            }

            var info = new ProcessingInfo { Template = template, Vehicle = new VehicleInfo { Name = "Example" } };
            // Each format gets its own job over the same logs and window, with the same stem, so
            // the CSV is found afterwards as example.csv in the folder.
            foreach (var format in new[] { ExporterFactory.ExportFormat.CSV, ExporterFactory.ExportFormat.FLIGHT3 })
            {
                var job = new ObdeNoProcessJob(info, start, end) { OutputFileStem = "example" };
                job.SetLogs(logs);
                job.ExportToFile(format, folder, true);
                Console.WriteLine("Wrote " + job.OutputPath);
            }
            Console.WriteLine(File.ReadAllText(Path.Combine(folder, "example.csv")));
        }
    }
}
