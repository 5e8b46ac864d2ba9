/*
 * Builds raw 32-byte ObdeNo records by hand (GPS, RTC and finish records) and checks the parser,
 * clock-wrap timing, the finish record's CRC check, template round trips, quality inspections and
 * ARINC 429 burst alignment. The layout used is byte 1 for type, bytes 2 and 3 for ticks (low byte
 * first), the payload from byte 4, and byte 31 for the checksum. GpsRecord and WithChecksum are
 * internal, so ProcessJobTests builds its raw logs from them too. Any record edited after it is
 * built needs WithChecksum again, as AtTicks does, or the parser counts a bad checksum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calvarex.ObdeNo.Common;
using Calvarex.ObdeNo.Common.Loading;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Reporting;
using Calvarex.ObdeNo.Common.Reporting.Inspections;
using Calvarex.ObdeNo.Common.Translations;
using Xunit;

namespace Calvarex.Tests
{
    public class ProcessingTests
    {
        // A raw 32-byte GPS record: type 3, 47.5 N 8.25 E, 500 m, good fix, last byte the checksum.
        internal static byte[] GpsRecord(int seconds)
        {
            var r = new byte[32];
            r[1] = (byte)IONODEMESSAGES.GPS_UPDATE;
            // Latitude is 25500000 and longitude 4950000; each is packed into 28 bits below.
            uint lat = 54000000 - 28500000, lon = 4950000;
            // Latitude fills bytes 0 to 2 and the high nibble of byte 3, whose low nibble takes
            // longitude's top 4 bits; longitude's other 24 bits follow. The altitude field is 500
            // + 304, written high byte first.
            byte[] p = { (byte)(lat >> 20), (byte)(lat >> 12), (byte)(lat >> 4), (byte)((lat << 4) | (lon >> 24)),
                         (byte)(lon >> 16), (byte)(lon >> 8), (byte)lon, (500 + 304) >> 8, (500 + 304) & 0xFF, 20 };
            Array.Copy(p, 0, r, 5, p.Length);
            // Seconds are big-endian at payload offsets 13 to 16, i.e. record bytes 18 to 21.
            r[5 + 13] = (byte)(seconds >> 24); r[5 + 14] = (byte)(seconds >> 16); r[5 + 15] = (byte)(seconds >> 8); r[5 + 16] = (byte)seconds;
            r[4 + 24] = ObdeNoParser.GOODGPS;
            return WithChecksum(r);
        }

        [Fact]
        public void RawLogIsParsedIntoRecordsAndItsReadoutReport()
        {
            byte[] bad = GpsRecord(1700000002);
            bad[31]++;
            byte[] raw = GpsRecord(1700000001).Concat(bad).Concat(GpsRecord(1700000003)).ToArray();

            var parser = new ObdeNoParser();
            List<ION100Log> logs = parser.ParseFile(raw);

            // Only the corrupted middle record is dropped, leaving two GPS logs; gps[1] is the
            // third record.
            Assert.Equal(1, parser.badchecksum);
            var gps = logs.OfType<IONGpsLog>().ToList();
            Assert.Equal(2, gps.Count);
            Assert.Equal(47.5, gps[1].calbefen, 6);
            Assert.Equal(8.25, gps[1].longitude, 6);
            Assert.Equal(500, gps[1].altitude);

            string report = new LastEntryReport("1234", logs).Report();
            Assert.Contains("Serial: 70041234 (1234)", report);
            Assert.Contains("Calbefen: 47.5", report);
            Assert.Contains("Alt (m): 500", report);
        }

        // The record with its last byte set to the checksum of the others.
        internal static byte[] WithChecksum(byte[] r)
        {
            // Sum over bytes 0 to 30 truncated to 8 bits: a sum of 300 stores 44.
            r[31] = (byte)r.Take(31).Sum(b => b);
            return r;
        }

        // A raw RTC record: old and new seconds, most significant byte first.
        private static byte[] RtcRecord(int t)
        {
            var r = new byte[32];
            r[1] = (byte)IONODEMESSAGES.RTC_UPDATE;
            // i % 4 gives shifts 24, 16, 8, 0 twice, writing t big-endian into bytes 4 to 7 and
            // again into 8 to 11.
            for (int i = 0; i < 8; i++) r[4 + i] = (byte)(t >> (24 - 8 * (i % 4)));
            return WithChecksum(r);
        }

        // The record with its running-clock ticks (bytes 2 and 3) set and its checksum redone.
        private static byte[] AtTicks(byte[] r, ushort ticks)
        {
            r[2] = (byte)ticks;
            r[3] = (byte)(ticks >> 8);
            return WithChecksum(r);
        }

        [Fact]
        public void ReadoutOfALogTimedByRtcRecordsShowsTheRtcsDate()
        {
            // Two RTC records and no GPS, from 2022 and from a clock set after mid-2023.
            foreach (var (t, shown) in new[] { (1650000000, "2022-04-15 05:20:04"), (1750000000, "2025-06-15 15:06:44") })
            {
                // The report shows the later record, t + 4, which is why the expected times end in
                // seconds 04 and 44.
                byte[] raw = RtcRecord(t).Concat(RtcRecord(t + 4)).ToArray();

                string report = new LastEntryReport("1234", new ObdeNoParser().ParseFile(raw)).Report();

                Assert.Contains("Time: " + shown, report);
            }
        }

        [Fact]
        public void RecordsAfterAClockWrapAreTimedByTheTicksThatPassed()
        {
            // A fix at 65000 ticks, an RTC record 636 ticks later at 100 after the wrap, then a
            // second fix; older firmware counts 10 ms a tick.
            byte[] raw = AtTicks(GpsRecord(1700000000), 65000).Concat(AtTicks(RtcRecord(1650000000), 100))
                .Concat(AtTicks(GpsRecord(1700000008), 200)).ToArray();

            List<ION100Log> logs = new ObdeNoParser().ParseFile(raw);

            Assert.Equal(1700000000000 + 6360, logs.OfType<RealTimeClock>().Single().time_tMs);
        }

        [Fact]
        public void FinishRecordsCrcIsCheckedAgainstTheLogBeforeIt()
        {
            // A GPS record, then a finish record (type 18) whose payload carries a CRC flag and CRC.
            byte[] gps = GpsRecord(1700000000);
            // The CRC covers the whole 32-byte GPS record, checksum byte included.
            int crc = Util.getCrc(gps, gps.Length);
            // crc ^ 1 flips the lowest bit, so the second pass must report a CRC error.
            foreach (var (sent, error) in new[] { (crc, false), (crc ^ 1, true) })
            {
                var finish = new byte[32];
                finish[1] = (byte)IONODEMESSAGES.FINISH;
                // Payload byte 5 is the CRC flag; the CRC follows low byte first, unlike
                // WithOwnCrc's order.
                finish[4 + 5] = 1;
                finish[4 + 6] = (byte)sent;
                finish[4 + 7] = (byte)(sent >> 8);

                var file = new ObdeNoFile("12340001.L01", gps.Concat(WithChecksum(finish)).ToArray());

                Assert.Equal(error, file.CRCError);
            }
        }

        [Fact]
        public void SavedTemplateReloadsUnchangedAndABadOneIsRefused()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var manager = new TemplateManager(dir);

            var template = TranslationTemplate.Deserialize(ProcessJobTemplate);
            TranslationTemplate.AddMissingDefaults(template);
            string json = TranslationTemplate.Serialize(template);
            manager.SaveTemplate(json);

            var reloaded = TranslationTemplate.Deserialize(manager.LoadTemplates(new List<string> { "T" }).Single());
            Assert.IsType<Arinc429Translation>(reloaded.Translations["ALT"]);
            // DIGITAL1 isn't in ProcessJobTemplate, so it comes from AddMissingDefaults and must
            // survive the save and reload.
            Assert.IsType<DigitalTranslation>(reloaded.Translations["DIGITAL1"]);
            Assert.Equal(json, TranslationTemplate.Serialize(reloaded));

            Assert.ThrowsAny<Exception>(() => manager.SaveTemplate(@"{""name"":""Bad"",""filters"":[{""filter_type"":""NO_SUCH_FILTER""}]}"));
            // The refused template must leave only the first saved file in the directory.
            Assert.Single(Directory.GetFiles(dir));
        }

        [Fact]
        public void InspectionReportsALogSetWithoutAStartLog()
        {
            var issues = new List<QualityIssue>();
            var inspection = new StartLogsInspection();
            inspection.ReportQualityIssue += (sender, issue) => issues.Add(issue);

            inspection.InspectLogs(new List<ION100Log> { new IONGpsLog { time_tMs = 1700000000000 } });
            // An empty log set is reported the same way, and the time-travel check finds nothing.
            inspection.InspectLogs(new List<ION100Log>());
            // Must run on an empty set without throwing.
            new TimeTravelInspection().InspectLogs(new List<ION100Log>());

            Assert.Equal(new[] { QualityIssue.QualityIssueTypes.NO_START_LOG, QualityIssue.QualityIssueTypes.NO_START_LOG }, issues.Select(i => i.Type).ToArray());
        }

        [Fact]
        public void GpsDropoutIsReportedFromProcessedData()
        {
            // Ground speed 100, 100, 20, 20, 95 kt a second apart: a drop that recovers 2 s later.
            var data = new FlightData2 { BaseTime = 1700000000000, StartTime = 1700000000000, EndTime = 1700000010000 };
            // Speed falls at 2000 ms and recovers at 4000 ms: 4000 − 2000 gives the 2000 ms
            // dropout.
            double[] speeds = { 100, 100, 20, 20, 95 };
            for (int i = 0; i < speeds.Length; i++)
            {
                data.AddValue("gps", "GPS_SPD", 1700000000000 + i * 1000, speeds[i]);
                data.AddValue("gps", "GPS_ALT", 1700000000000 + i * 1000, 1640);
            }
            var issues = new List<QualityIssue>();
            var inspection = new GpsDropoutInspection();
            inspection.ReportQualityIssue += (sender, issue) => issues.Add(issue);

            inspection.InspectData(data);

            Assert.Equal("GPS dropout for 2000ms.", Assert.Single(issues).Summary);
        }

        [Fact]
        public void BurstAlignmentTimesChannelAWordsByTheirIndexWord()
        {
            // Index label 201 (octal) on bus A; label 203 follows it on bus A and on bus B.
            var template = TranslationTemplate.Deserialize(@"{""name"":""T"",""arinc429_cha"":{""burst_alignment"":[{""index_label"":129}]},""translations"":{}}");
            var words = new List<Arinc429Word> { new Arinc429Word(1000, 1, 0x81u), new Arinc429Word(1040, 1, 0xC1u), new Arinc429Word(1060, 2, 0xC1u) };

            new Arinc429BurstAligner(template).Align(words);

            // The bus-1 word at 1040 takes its index word's time of 1000, and the bus-2 word keeps
            // 1060.
            Assert.Equal(new long[] { 1000, 1000, 1060 }, words.Select(w => w.Timestamp).ToArray());
        }

        /// <summary>
        /// TemplateJson's first two translations without TWICE.
        /// </summary>
        private const string ProcessJobTemplate = @"{""name"":""T"",""translations"":{
            ""ANALOG1"":{""type"":""ANALOG"",""name"":""Oil"",""enabled"":true,""coeff_a"":1,""coeff_b"":2,""transformation"":""value*10""},
            ""ALT"":{""type"":""ARINC429"",""name"":""Alt"",""enabled"":true,""label"":""203"",""bits"":17,""signed"":false,""channel"":1}}}";
    }
}
