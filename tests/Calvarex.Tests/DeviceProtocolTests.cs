/*
 * Runs the ObdeNo device protocol against in-process test streams and a simulated unit. It covers
 * identifying a unit, reading disk usage, uploading through a connection manager, the device API
 * test and message delivery, cancelled and never-ready downloads, NAK handling, unplug detection,
 * repeated tasks and finding reply frames in a byte buffer. Most tests first identify a connection
 * through Identified, hand it to a manager with SetConnection and queue work. They then wait on a
 * ManualResetEventSlim set from an operation callback, with a timeout, so a device that never
 * answers fails the test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Calvarex.Common;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.LFA;
using Calvarex.Common.ObdeNo;
using Calvarex.Common.Testing;
using Calvarex.Common.Utilities;
using Calvarex.Common.ViewModels;
using Calvarex.ObdeNo.DaldaTix.MetaCache;
using Calvarex.ObdeNo.Win;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calvarex.Tests
{
    public class DeviceProtocolTests
    {
        // An ObdeNo stand-in that stops answering once Silent is set.
        private class SilentObdeNo : ObdeNoTestStream
        {
            /// <summary>
            /// Flipped by the test after identification; while it is false, writes reach the base
            /// stream and the unit answers as usual.
            /// </summary>
            public bool Silent;

            public override void Write(byte[] buffer, int offset, int count)
            {
                // A dropped write never reaches the base stream, so no reply follows and the
                // reader has to time out.
                if (!Silent)
                    base.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// Asserts that QueryTarget succeeds, so every test using this helper starts from a unit
        /// whose identity and protocol version (0x0106, see IdentifiesAnObdeNoUnit) are already
        /// read.
        /// </summary>
        private static ObdeNoConnection Identified(ObdeNoTestStream stream)
        {
            var connection = new ObdeNoConnection(stream);
            Assert.True(connection.QueryTarget());
            return connection;
        }

        // A file ending in the CRC of its body: the stand-in reports file CRC 0 for it.
        private static byte[] WithOwnCrc(int size)
        {
            // Each byte is i * 7 truncated to 8 bits, e.g. index 37 gives 259, stored as 3.
            byte[] body = Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray();
            int crc = Util.getCrc(body, body.Length);
            // The CRC goes on high byte first, then low: a CRC of 0x1A2B appends 0x1A, 0x2B. Only
            // its low 16 bits are kept.
            return body.Concat(new[] { (byte)(crc >> 8), (byte)crc }).ToArray();
        }

        [Fact]
        public void IdentifiesAnObdeNoUnit()
        {
            var connection = Identified(new ObdeNoTestStream());
            Assert.Equal("1234", connection.Serial);
            Assert.Equal("1.0.30", connection.Firmware);
            Assert.Equal("OBN-200", connection.Hardware);
            Assert.Equal(0x0106, connection.ProtocolVersion);
            Assert.Equal("2.5", connection.ConfigIdentifierString);
            Assert.Equal(new[] { "GPS", "IMU" }, connection.HardwareFeatureList);
        }

        [Fact]
        public void ReadsDiskUsage()
        {
            var usage = new DiskUsageConversation();
            Assert.True(usage.Run(Identified(new ObdeNoTestStream())));
            Assert.True(usage.ResponseOK);
            Assert.Equal(4000, usage.TotalKB);
            Assert.Equal(3000, usage.UsedKB);
        }

        [Theory]
        [InlineData(DeviceFile.FileType.Firmware, "fw-MODC.bin", 3000, "Upload complete.")]
        [InlineData(DeviceFile.FileType.Config, "1234.cfg", 200, "Upload complete.")]
        [InlineData(DeviceFile.FileType.Firmware, "bad.bin", -1, "Upload failed.")]
        public void UploadsThroughTheManager(DeviceFile.FileType type, string name, int size, string feedback)
        {
            var connection = Identified(new ObdeNoTestStream());
            var manager = new ObdeNoConnectionManager(connection);
            manager.SetConnection(connection);
            var progress = new List<int>();
            var done = new ManualResetEventSlim();
            UploadFileOperation upload = null;
            bool configFlagSeen = false;
            // Size -1 selects the failing case: three bytes whose CRC is not 0, so the upload ends
            // with "Upload failed.".
            byte[] data = size > 0 ? WithOwnCrc(size) : new byte[] { 1, 2, 3 };   // CRC of 1 2 3 is not 0

            // The callback fires repeatedly during the upload, so progress gathers every
            // WriteProgress value and configFlagSeen stays true once any call saw the manager's
            // config flag. done is set only when both update flags have cleared and feedback
            // exists, i.e. when the upload has ended either way.
            manager.QueueFileUpload(new DeviceFile(name, data, type), op =>
            {
                upload = (UploadFileOperation)op;
                progress.Add(upload.WriteProgress);
                configFlagSeen |= manager.ConfigUpdateInProgress;
                if (!upload.FirmwareUpdateInProgress && !upload.ConfigUpdateInProgress && upload.UserFeedback != null)
                    done.Set();
            });

            Assert.True(done.Wait(5000));
            // The manager is closed before asserting, so a failed assertion doesn't leave its
            // worker running.
            manager.CloseConnection();
            Assert.Equal(feedback, upload.UserFeedback);
            // The manager's config flag must show up during a Config upload and never during a
            // Firmware one.
            Assert.Equal(type == DeviceFile.FileType.Config, configFlagSeen);
            Assert.False(manager.FirmwareUpdateInProgress);
            // Only successful uploads are expected to reach 100 percent; the failing case skips
            // this check.
            if (size > 0)
                Assert.Equal(100, progress.Max());
        }

        [Fact]
        public void DeviceApiTestAndNewMessagePassOnTheUnit()
        {
            using (var unit = new ImuUnit(DeviceConstants.ConnectionMethod.WiFi))
            {
                var manager = new ObdeNoConnectionManager(unit.Connection);
                manager.SetConnection(unit.Connection);
                var vm = DeviceViewModelFactory.GetConnectionManagerViewModel(manager, "test");
                vm.TestDeviceAPI();
                // Polls until the view model has one result line (10 is passed as Until's limit).
                BaseStation.Until(() => vm.APITestResults.Count == 1, 10);
                Assert.EndsWith("GetDeviceInformationOperation success.", vm.APITestResults[0]);

                var sent = new ManualResetEventSlim();
                // The event is set only when the operation reports success; the unit then stores
                // the payload as messages/0.bin in its folder.
                manager.QueueOperation(new NotifyNewMessageOperation(new byte[] { 1, 2, 3 }, op => { if (op.Result) sent.Set(); }));
                Assert.True(sent.Wait(5000));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(unit.Folder, "messages", "0.bin")));
                manager.CloseConnection();
            }
        }

        [Fact]
        public void CancelledDownloadIsNotDeletedFromTheUnit()
        {
            using (var unit = new ImuUnit(DeviceConstants.ConnectionMethod.WiFi, json => json["firmware"] = "1.0.30"))
            {
                var log = Path.Combine(unit.Folder, "log", "47110401.L00");
                // Two million bytes keep the download running long enough for Cancel to land while
                // this file is in progress.
                File.WriteAllBytes(log, new byte[2000000]);
                // DeleteFilesAfterDownload is on, so the final assertion shows that a cancelled
                // file is kept on the unit.
                var manager = new WinObdeNoConnectionManager((string)unit.Json["serial"], new MetaDataStore(Path.Combine(unit.Folder, "meta")), null) { DeleteFilesAfterDownload = true };
                manager.SetConnection(unit.Connection);
                manager.QueueCommand(WinObdeNoConnectionManager.ObdeNoCommand.DownloadAllLogs);
                BaseStation.Until(() => manager.GetDetails().ProgressLabel.Contains("47110401.L00"), 10);
                manager.Cancel();
                // Waits for the manager to go idle before disconnecting, so the cancel has been
                // handled when the file is checked.
                BaseStation.Until(() => !manager.GetDetails().Busy, 10);
                manager.Disconnect();
                Assert.True(File.Exists(log));
            }
        }

        [Fact]
        public void DownloadGivesUpOnALogTheUnitKeepsAnsweringNotReady()
        {
            using (var unit = new ImuUnit(DeviceConstants.ConnectionMethod.WiFi, json => json["not_ready"] = new JArray("47110401.L00")))
            {
                File.WriteAllBytes(Path.Combine(unit.Folder, "log", "47110401.L00"), new byte[64]);
                var download = new DownloadAllFilesConversation();

                // The 30 s limit on the task catches a download that keeps retrying the not-ready
                // log forever; it must return and report that not all files came down.
                Assert.True(System.Threading.Tasks.Task.Run(() => download.Run(unit.Connection)).Wait(30000));
                Assert.False(download.AllDownloaded);
            }
        }

        [Fact]
        public void NakForAnUnknownCommandIsNotSupported()
        {
            var listing = new DirectoryListingConversation(DeviceConstants.Directory.Log);
            // The plain test stream answers the listing command with a NAK, which the conversation
            // turns into NotSupportedException.
            Assert.Throws<NotSupportedException>(() => listing.Run(Identified(new ObdeNoTestStream())));
        }

        [Fact]
        public void RepeatedReplyTimeoutsCountAsUnplugged()
        {
            var stream = new SilentObdeNo();
            var connection = Identified(stream);
            Assert.True(connection.IsOpen);
            stream.Silent = true;
            var manager = new ObdeNoConnectionManager(connection);
            var unplugged = new ManualResetEventSlim();
            // Subscribed before SetConnection, so the event can't fire before the handler is
            // attached.
            manager.DeviceUnplugged += (s, e) => unplugged.Set();
            manager.SetConnection(connection);

            // Each queued upload meets the silent stream and times out; after these repeated
            // timeouts the manager raises DeviceUnplugged and closes the connection.
            for (int i = 0; i < 3; i++)
                manager.QueueFileUpload(new DeviceFile("fw.bin", new byte[10], DeviceFile.FileType.Firmware));

            Assert.True(unplugged.Wait(5000));
            Assert.False(connection.IsOpen);
        }

        [Fact]
        public void RepeatedTasksRunUntilRemoved()
        {
            var connection = Identified(new ObdeNoTestStream());
            var manager = new ObdeNoConnectionManager(connection);
            int runs = 0;
            var twice = new ManualResetEventSlim();
            // Added before SetConnection; the callback runs on the manager's side, hence
            // Interlocked for the shared counter.
            manager.AddToRepeatedTasks(new GetProtocolVersion(op =>
            {
                Assert.Equal(0x0106, ((GetProtocolVersion)op).ProtocolVersionConversation.ProtocolVersion);
                if (Interlocked.Increment(ref runs) == 2)
                    twice.Set();
            }), 100);
            manager.SetConnection(connection);

            Assert.True(twice.Wait(5000));
            manager.RemoveFromRepeatedTasks<GetProtocolVersion>();
            // The first sleep lets a run already under way finish; the count taken after it must
            // not change during the next 500 ms.
            Thread.Sleep(300);
            int afterRemoval = runs;
            Thread.Sleep(500);
            manager.CloseConnection();
            Assert.Equal(afterRemoval, runs);
        }

        [Fact]
        public void FramesAreFoundBehindNoiseAndOnlyWhenComplete()
        {
            // Two noise bytes ahead of the frame, then only the first 10 bytes of a disk usage
            // reply, so no complete frame exists yet.
            var buffer = new List<byte> { 0x00, 0xFF };
            byte[] reply = TestDeviceReplies.GetDiskUsageReply;
            buffer.AddRange(reply.Take(10));
            Assert.False(ResponseFactory.ResponseExists(buffer, out int start, out int count));

            buffer.AddRange(reply.Skip(10));
            Assert.True(ResponseFactory.ResponseExists(buffer, out start, out count));
            // The frame starts after the two noise bytes and spans the whole reply.
            Assert.Equal(2, start);
            Assert.Equal(reply.Length, count);
            // The protocol version from identification selects how the frame is decoded.
            var response = ResponseFactory.Create(buffer.GetRange(start, count).ToArray(), 0x0106);
            Assert.IsType<DiskStatusResponse>(response);
            Assert.True(response.CRCPassed);
            Assert.IsType<NAKResponse>(ResponseFactory.Create(TestDeviceReplies.NAK, 0x0106));
        }
    }
}
