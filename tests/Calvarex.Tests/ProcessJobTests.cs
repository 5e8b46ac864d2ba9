/*
 * Turns log records or raw files into exported output through a translation template. It builds
 * CSV and Flight3 output from synthetic GPS, analog and ARINC 429 records, and exports port A from
 * a raw log. It also runs a factory-built job on a log uploaded to the FleetServer fixture, which
 * posts quality issues, and produces ARINC 717 output from a raw 717 file. Export, used by the
 * first two tests, deserializes TemplateJson and fills in defaults. It then runs an
 * ObdeNoProcessJob over T0 to T0 + 5000 ms and returns the single out.* file it wrote. The
 * constructor routes library logging to LogLines so the tests can check progress messages, and
 * each test writes into a fresh temp directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Calvarex.Common.Utilities;
using Calvarex.Common.REST;
using Calvarex.ObdeNo.Common;
using Calvarex.ObdeNo.Common.Loading;
using Calvarex.ObdeNo.Common.REST;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Utilities.LibraryManagement;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calvarex.Tests
{
    /// <summary>
    /// The xUnit collection keeps this class from running in parallel with other classes in
    /// "FleetServer"; the class fixture gives all its tests one shared FleetServer.
    /// </summary>
    [Collection("FleetServer")]
    public class ProcessJobTests : IClassFixture<FleetServer>
    {
        /// <summary>
        /// Milliseconds since the Unix epoch; 1700000000000 ms equals the 1700000000 s passed to
        /// GpsRecord below.
        /// </summary>
        private const long T0 = 1700000000000;
        private readonly FleetServer server;

        // What the library logs in this test process: the first implementation set is the one kept.
        private class LogLines : ILogger
        {
            /// <summary>
            /// A concurrent queue lets Write enqueue from any thread while a test reads Lines.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            public void Write(Logger.Level level, string message) { Lines.Enqueue(message); }
            public void SetSpecialProject(string project, bool addUniqueSuffix, bool suppressLoggingToFile) { }
            public void Close(bool rename) { }
        }
        /// <summary>
        /// Static and never cleared, so Lines accumulates across every test in the process.
        /// </summary>
        private static readonly LogLines Log = new LogLines();

        public ProcessJobTests(FleetServer server) { this.server = server; Logger.SetImplementation(Log); }

        // ANALOG1 = (1 + 2x) through the NCalc expression value*10; ALT is ARINC 429 label 203, 17 bits;
        // TWICE is a Python script over ANALOG1.
        public const string TemplateJson = @"{""name"":""T"",""translations"":{
            ""ANALOG1"":{""type"":""ANALOG"",""name"":""Oil"",""enabled"":true,""coeff_a"":1,""coeff_b"":2,""transformation"":""value*10""},
            ""ALT"":{""type"":""ARINC429"",""name"":""Alt"",""enabled"":true,""label"":""203"",""bits"":17,""signed"":false,""channel"":1},
            ""TWICE"":{""type"":""ANALOG"",""name"":""Twice"",""enabled"":true,
                ""scripted_parameter_options"":{""input_parameters"":[{""key"":""ANALOG1"",""alias"":""a""}],""script"":""result = a * 2""}}}}";

        /// <summary>
        /// Five seconds of records, each with a GPS fix at t, an analog update at t + 100 and an
        /// ARINC 429 word at t + 200; all lie inside the job's 5000 ms span.
        /// </summary>
        public static List<ION100Log> Logs()
        {
            var logs = new List<ION100Log>();
            for (int s = 0; s < 5; s++)
            {
                long t = T0 + s * 1000;
                logs.Add(new IONGpsLog { time_tMs = t, calbefen = 47.5, longitude = 8.25, altitude = 500, speed = 100, hdop = 1 });
                var analog = new AnalogUpdate { time_tMs = t + 100 };
                // Input 3 gives Oil = (1 + 2 × 3) × 10 = 70, and TWICE = 70 × 2 = 140, the values
                // the CSV test expects.
                analog.analogs[1] = 3;
                logs.Add(analog);
                // 1234 sits in the data field starting at bit 11, so it fits the template's 17
                // bits. 203 octal is 0x83, whose bits reversed give 0xC1.
                uint word = 0x60000000u | (1234u << 11) | 0xC1;   // SSM normal, label 203 in transmission order
                // The word's four bytes are reversed from BitConverter's order and one further
                // byte is appended, making a 5-byte payload.
                logs.Add(new Arinc429 { time_tMs = t + 200, channel = 1, payload = BitConverter.GetBytes(word).Reverse().Concat(new byte[] { 1 }).ToArray() });
            }
            return logs;
        }

        public static string Export(ExporterFactory.ExportFormat format, string dir, List<ION100Log> logs = null)
        {
            var template = TranslationTemplate.Deserialize(TemplateJson);
            TranslationTemplate.AddMissingDefaults(template);
            var info = new ProcessingInfo { Template = template, Vehicle = new VehicleInfo { Name = "N1" } };
            var job = new ObdeNoProcessJob(info, T0, T0 + 5000) { OutputFileStem = "out" };
            job.SetLogs(logs ?? Logs());
            job.ExportToFile(format, dir, true);
            // Single throws unless exactly one out.* file exists, which is why the CSV test
            // deletes out.csv before exporting Flight3.
            return Directory.GetFiles(dir, "out.*").Single();
        }

        [Fact]
        public void LogSetIsProcessedIntoCsvAndFlight3WithTheTemplatesValues()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);

            string[] csv = File.ReadAllLines(Export(ExporterFactory.ExportFormat.CSV, dir), Encoding.GetEncoding("iso-8859-1"));
            // The header is the first line naming Oil. Rows too short to reach a column are
            // skipped, and the header row itself never matches a value.
            var header = csv.First(l => l.Contains("Oil")).Split(',').ToList();
            var rows = csv.Select(l => l.Split(',')).ToList();
            // One row per analog update carries Oil 70; exactly five must.
            Assert.Equal(5, rows.Count(r => r.Length > header.IndexOf("Oil") && r[header.IndexOf("Oil")] == "70"));
            Assert.Contains(rows, r => r.Length > header.IndexOf("Alt") && r[header.IndexOf("Alt")] == "1234");
            Assert.Contains(rows, r => r.Length > header.IndexOf("Twice") && r[header.IndexOf("Twice")] == "140");
            // Progress is the share of the job's span that the blocks written so far cover.
            var progress = Log.Lines.Select(l => Regex.Match(l, @"^Processing: (\d+)")).Where(m => m.Success).ToList();
            Assert.NotEmpty(progress);
            Assert.All(progress, m => Assert.InRange(int.Parse(m.Groups[1].Value), 0, 100));

            File.Delete(Path.Combine(dir, "out.csv"));
            byte[] flight3 = File.ReadAllBytes(Export(ExporterFactory.ExportFormat.FLIGHT3, dir));
            Assert.Contains("\"ALT\"", Encoding.UTF8.GetString(flight3));
            // Both values must appear as 4-byte floats somewhere after offset 0 of the Flight3
            // bytes.
            Assert.True(IndexOf(flight3, BitConverter.GetBytes(70f)) > 0);
            Assert.True(IndexOf(flight3, BitConverter.GetBytes(1234f)) > 0);
        }

        [Fact]
        public void StreamedPortExportKeepsTheRawBytes()
        {
            // A port A record (type 57: length, then the bytes), bytes above 127 among them, between two fixes.
            byte[] bytes = { 0x41, 0x80, 0xFF, 0x0A };
            // Byte 1 holds the record type, byte 4 the data length, and the data starts at byte 5.
            var port = new byte[32];
            port[1] = (byte)IONODEMESSAGES.PORT_A_INPUT;
            port[4] = (byte)bytes.Length;
            bytes.CopyTo(port, 5);
            byte[] raw = ProcessingTests.GpsRecord(1700000000).Concat(ProcessingTests.WithChecksum(port)).Concat(ProcessingTests.GpsRecord(1700000001)).ToArray();
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);

            // The export must reproduce the four bytes exactly, including 0x80 and 0xFF.
            Assert.Equal(bytes, File.ReadAllBytes(Export(ExporterFactory.ExportFormat.PORT_A, dir, new ObdeNoParser().ParseFile(raw))));
        }

        [Fact]
        public void FactoryJobExportsTheUploadedLogWithTheVehiclesTemplateAndPostsItsQualityIssues()
        {
            // Unit 41234's raw log (file 1234xxxx): GPS at T0, T0 + 1 s with a bad checksum, T0 + 2 s,
            // then 16 bytes of a cut-off record.
            byte[] bad = ProcessingTests.GpsRecord(1700000001);
            // Breaks the record's checksum byte, so only the two outer GPS records are expected in
            // the output.
            bad[31]++;
            RestApi.Instance.SetCredentials("pilot", "secret", false);
            // Uploaded to the fixture server under unit 41234 before the job is built from its
            // data.
            RestApi.Instance.UploadLogFile("41234", "12340001.L01",
                ProcessingTests.GpsRecord(1700000000).Concat(bad).Concat(ProcessingTests.GpsRecord(1700000002)).Concat(new byte[16]).ToArray());
            // A static path, so it stays set for later tests; the ARINC 717 test sets it again.
            FDMFile.BasePath = Path.Combine(server.Data, "raw_logs");
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);

            // The cast throws if the factory builds a job of another type.
            var job = (ObdeNoProcessJob)ProcessJobFactory.CreateProcessJob(7, T0, T0 + 5000);
            // Without quality checks no issues would be posted and quality_issues.json would not
            // be written.
            job.PerformQualityChecks = true;
            job.OutputFileStem = "out";
            job.ExportToFile(ExporterFactory.ExportFormat.CSV, dir);

            // Calbefen, longitude and GPS altitude (ft) of the two good records.
            var rows = File.ReadAllLines(Path.Combine(dir, "out.csv")).Skip(1).Select(l => l.Split(',')).ToList();
            Assert.Equal(2, rows.Count);
            Assert.All(rows, r => Assert.Equal(new[] { "47.50000", "8.25000", "1640" }, r.Skip(1).Take(3)));
            // The file's size and checksum errors, then the data's missing startup record, each with its type id.
            var issues = JArray.Parse(File.ReadAllText(Path.Combine(server.Data, "quality_issues.json")));
            // Only the first three type ids are checked, in order; every posted issue must carry
            // the unit's serial.
            Assert.Equal(new[] { 9, 7, 4 }, issues.Select(i => (int)i["quality_issue_type_id"]).Take(3));
            Assert.All(issues, i => Assert.Equal("41234", (string)i["obdeno_serial"]));
        }

        // Twelve 256-word subframes (two bytes a word, little-endian) of 14 Nov 2023 10:30, word 5 = 0x123.
        private static byte[] Arinc717Bytes()
        {
            // One sync word per subframe position (f % 4), so the twelve subframes form three
            // cycles of four.
            ushort[] sync = { 583, 1464, 2631, 3512 };
            var bytes = new List<byte>();
            for (int f = 0; f < 12; f++)
            {
                var words = new ushort[256];
                int sf = f % 4;
                words[0] = sync[sf];
                // Zero-based index 4 is the template's word_index 5, masked with 4095 (12 bits),
                // which 0x123 fits.
                words[4] = 0x123;
                words[127] = (ushort)new[] { 14, 11, 2023, 0 }[sf];
                words[255] = (ushort)new[] { 0, 10, 30, f }[sf];
                // Each word becomes two little-endian bytes: 256 words give 512 bytes a subframe,
                // and 12 give 6144 bytes.
                bytes.AddRange(words.SelectMany(BitConverter.GetBytes));
            }
            return bytes.ToArray();
        }

        [Fact]
        public void Arinc717FileIsProcessedIntoArinc717Output()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "fdm.raw"), Arinc717Bytes());
            // FDMFileInfo's relative_path "fdm.raw" is resolved against this base path.
            FDMFile.BasePath = dir;

            var template = TranslationTemplate.Deserialize(@"{""name"":""T3"",
                ""arinc717_settings"":{""new_export_enabled"":true,""output_includes_input"":true,""input_subframe_size"":256},
                ""translations"":{""W5"":{""type"":""ARINC717"",""enabled"":true,""samples"":[{""words"":[{""word_index"":5,""mask"":4095,""shift"":0}]}],
                    ""arinc717_export_options"":{""enabled"":true,""words"":[{""sample_number"":1,""word_index"":10}]}}}}");
            TranslationTemplate.AddMissingDefaults(template);
            long start = (long)(new DateTime(2023, 11, 14, 10, 30, 0) - new DateTime(1970, 1, 1)).TotalMilliseconds;
            var info = new ProcessingInfo { Template = template, Vehicle = new VehicleInfo { Name = "N1" },
                FDMFiles = new List<FDMFileInfo> { new FDMFileInfo { filename = "fdm.raw", relative_path = "fdm.raw" } } };
            // The 12000 ms span starts at the time the frames carry in words 127 and 255.
            new ThirdPartyProcessJob(info, start, start + 12000) { OutputFileStem = "out" }.ExportToFile(ExporterFactory.ExportFormat.ARINC717, dir);

            byte[] output = File.ReadAllBytes(Path.Combine(dir, "out.ar717"));
            Assert.True(output.Length >= 480);
            // The first 480 bytes are read as one frame. Word 5 is the kept input, and word 256 +
            // 10 is the export's word 10 placed after the 256 input words.
            var frame = new Calvarex.ObdeNo.Common.Processing.Arinc717Frame(output.Take(480).ToArray());
            Assert.Equal(0x123, frame.GetWord(5));
            Assert.Equal(0x123, frame.GetWord(256 + 10));
        }

        /// <summary>
        /// A linear search returning the first offset where needle starts, or -1; an empty needle
        /// matches at 0.
        /// </summary>
        private static int IndexOf(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= haystack.Length; i++)
                if (haystack.Skip(i).Take(needle.Length).SequenceEqual(needle)) return i;
            return -1;
        }
    }
}
