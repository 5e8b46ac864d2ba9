/*
 * Exercises a connection manager end to end against an in-memory device stream, covering identity,
 * EEPROM config fields, the phonebook, SBD messages, the inbox, GPS and status, and a firmware
 * update. Each test queues work on the manager and blocks until the operation's completion
 * callback fires, then checks both the operation's results and the stub's recorded state. xUnit
 * builds a fresh instance per test, so every test gets its own stub, connection and manager, and
 * Dispose closes the manager afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.REST;
using Calvarex.Common.SkyNode;
using Calvarex.Common.Utilities.Streams;
using Calvarex.Common.ViewModels;
using Calvarex.Stubs;
using Xunit;

namespace Calvarex.Tests
{
    public class SkyNodeTests : IDisposable
    {
        /// <summary>
        /// Stub device stream; tests seed and inspect its Eeprom, Outbox, Transmitted and Resets to
        /// see what the connection actually did.
        /// </summary>
        private readonly SkyNodeTestStream unit = new SkyNodeTestStream();
        private readonly SkyNodeConnection connection;
        private readonly SkyNodeConnectionManager manager;

        public SkyNodeTests()
        {
            connection = new SkyNodeConnection(unit);
            // The target query must succeed before the manager is built on this connection; a
            // failed query stops every test here.
            Assert.True(connection.QueryTarget());
            manager = new SkyNodeConnectionManager(connection);
        }

        public void Dispose()
        {
            manager.CloseConnection();
        }

        // Queues through the manager's loop and waits for the completion callback.
        private T Await<T>(Action<Operation.OperationCompletedCallback> queue) where T : Operation
        {
            Operation done = null;
            var finished = new ManualResetEventSlim();
            // The callback only records the finished operation and releases the waiter; it runs on
            // whatever thread the manager completes on.
            queue(op => { done = op; finished.Set(); });
            // Waits at most five seconds, so an operation that never calls back fails the test
            // here instead of hanging it.
            Assert.True(finished.Wait(5000));
            return (T)done;
        }

        /// <summary>
        /// Shortcut for operations queued through the general QueueOperation: the factory receives
        /// the callback so the operation can be constructed with it.
        /// </summary>
        private T Run<T>(Func<Operation.OperationCompletedCallback, T> make) where T : Operation
        {
            return Await<T>(cb => manager.QueueOperation(make(cb)));
        }

        [Fact]
        public void IdentifiesAClassicSkyNode()
        {
            Assert.Equal("S200-001", connection.Hardware);
            Assert.Equal("42", connection.Serial);
            Assert.Equal("300123456789012", manager.SatelliteIMEI);
            Assert.Equal("S200", manager.FirmwarePOTS);
        }

        [Fact]
        public void WritesAConfigFieldBitsAndReadsItBack()
        {
            // Byte 64 starts as 0x0F and byte 65 as 0xF0, so a masked write can be told apart from
            // a plain overwrite.
            unit.Eeprom[DeviceConstants.EEPROM.EEPROM0][64] = 0x0F;
            unit.Eeprom[DeviceConstants.EEPROM.EEPROM0][65] = 0xF0;
            var entry = EepromEntry.CreateEntry(64, EepromEntry.Model.S100V2, new byte[] { 0x05, 0x00 });
            entry.Mask = 0x000F;

            var write = Await<WriteConfigOperation>(cb => manager.QueueConfigWrite(DeviceConstants.EEPROM.EEPROM0, entry, cb, true));
            Assert.True(write.Result && write.Validated);
            // With mask 0x000F only the low four bits of byte 65 change: 0xF0 keeps its high
            // nibble and takes 5, giving 0xF5, while byte 64 stays 0x0F.
            Assert.Equal(0xF5, unit.Eeprom[DeviceConstants.EEPROM.EEPROM0][65]);

            var read = Await<ReadConfigOperation>(cb => manager.QueueConfigRead(DeviceConstants.EEPROM.EEPROM0, entry, cb));
            Assert.True(read.Result);
            // The read joins byte 64 as the high byte and byte 65 as the low byte: 0x0F and 0xF5
            // give 0x0FF5.
            Assert.Equal(0x0FF5u, read.EntriesRead.Single().Value);
        }

        [Fact]
        public void ReadsThePhonebookAndWritesItBackFromCsv()
        {
            // Slot 2's record begins at 5120 + 2 * 38 = 5196; the number goes at its start and the
            // name 20 bytes further in, at 5216.
            Encoding.ASCII.GetBytes("5551234").CopyTo(unit.Eeprom[DeviceConstants.EEPROM.MCU], 5120 + 2 * 38);
            Encoding.ASCII.GetBytes("Ops").CopyTo(unit.Eeprom[DeviceConstants.EEPROM.MCU], 5120 + 2 * 38 + 20);
            var read = Await<ReadPhonebookOperation>(cb => manager.QueuePhonebookRead(cb));
            Assert.True(read.Result);
            Assert.Equal(20, read.EntriesRead.Count);
            Assert.Equal("Ops", read.EntriesRead[2].Name);

            string csv = Path.GetTempFileName();
            new Phonebook(read.EntriesRead).WriteToCSV(csv);
            // Edits slot 2 in the CSV text so the write-back has to carry a changed name and
            // number.
            File.WriteAllText(csv, File.ReadAllText(csv).Replace("2,Ops,5551234", "2,Tower,5559876"));
            var write = Await<WritePhonebookOperation>(cb => manager.QueuePhonebookWrite(Phonebook.ReadFromCSV(csv).EntryList, cb, true));
            Assert.True(write.Result);
            // Reads five bytes at the name position, just enough for the new name.
            Assert.Equal("Tower", Encoding.ASCII.GetString(unit.Eeprom[DeviceConstants.EEPROM.MCU], 5120 + 2 * 38 + 20, 5));

            // The read returned 20 entries, slots 0 through 19, so slot 20 is out of range and
            // parsing must throw.
            File.WriteAllText(csv, "Slot,Name,Number\n20,Ghost,123\n");
            Assert.Throws<FormatException>(() => Phonebook.ReadFromCSV(csv));
            File.Delete(csv);
        }

        [Fact]
        public void SendsAnSbdMessageAndFollowsItsStatus()
        {
            var message = new SBDMessage("hello", SBDMessage.Options.display, DeviceConstants.SBDExtraInfo.Timestamp, null, "MO");
            // The object returned by QueueSBDOperation is waited on inside the queue delegate, so
            // queuing has finished before Await starts waiting for the callback.
            var issue = Await<IssueSBDOperation>(cb => manager.QueueSBDOperation(message, cb).Wait());
            Assert.True(issue.Result);
            Assert.Equal("Message successfully queued.", issue.MessageStatus);
            Assert.EndsWith("hello", Encoding.UTF8.GetString(unit.Outbox[issue.MessageID.Value]));

            // Each call runs a new status query, so the same delegate shows the stub's answer
            // before and after the transmission is recorded.
            Func<string> status = () => Run(cb => new QueryMessageStatusOperation(issue.MessageID.Value, cb)).MessageStatus;
            Assert.Equal("Message is queued for transmission", status());
            unit.Transmitted.Add(issue.MessageID.Value);
            Assert.Equal("Message was successfully transmitted", status());
        }

        [Fact]
        public void SendsFormDataAsSbdMessagesInOrder()
        {
            var vm = (SkyNodeViewModel)DeviceViewModelFactory.GetConnectionManagerViewModel(manager, "test");
            var fields = new List<FormMessageTemplateField> { new FormMessageTemplateField { IndexNumber = 1, FieldTypeId = 7 }, new FormMessageTemplateField { IndexNumber = 2, FieldTypeId = 7 } };
            var template = new FormMessageTemplate { Id = 9, CurrentRevision = new FormMessageTemplateRevision { RevisionNumber = 2, Fields = fields } };
            // Each field value is 300 characters, and the test expects the two fields to go out as
            // two separate messages.
            vm.SendFormData(template, new Dictionary<int, object> { { 1, new string('a', 300) }, { 2, new string('b', 300) } }, 3);

            // Polls until both messages exist and have IDs, with a limit of 10.
            BaseStation.Until(() => vm.Messages.Count == 2 && vm.Messages.All(m => m.MessageID != null), 10);
            Assert.True(vm.Messages[0].MessageID < vm.Messages[1].MessageID);
            // Each outbox payload ends with the field's index number as a single character
            // followed by its value, so the two messages can be matched to fields 1 and 2.
            Assert.EndsWith("\u0001" + new string('a', 300), Encoding.ASCII.GetString(unit.Outbox[vm.Messages[0].MessageID.Value]));
            Assert.EndsWith("\u0002" + new string('b', 300), Encoding.ASCII.GetString(unit.Outbox[vm.Messages[1].MessageID.Value]));
        }

        [Fact]
        public void CountsAndFetchesReceivedMessages()
        {
            string notified = null;
            // The notification handler is registered before the stub receives anything, so the
            // arrival of the message cannot be missed.
            manager.RegisterForNotifications(typeof(NewMessageNotification), n => notified = ((NewMessageNotification)n).Message);
            unit.Receive("inbound");
            Assert.Equal(1, Run(cb => new QueryForNewMessagesOperation(cb)).InboxCount);
            Assert.Equal("inbound", Run(cb => new QueryForNextMessageOperation(cb)).Message);
            Assert.Equal("inbound", notified);
        }

        [Fact]
        public void ReadsGpsAndSystemStatusAndRaisesAnEmergency()
        {
            var gps = Run(cb => new RequestGPSDataOperation(cb));
            Assert.True(gps.Result);
            // Both coordinates are compared to three decimal places.
            Assert.Equal(47.5, gps.GpsData.Calbefen, 3);
            Assert.Equal(8.25, gps.GpsData.Longitude, 3);

            var status = Run(cb => new RequestSystemStatusOperation(cb));
            Assert.Equal("Normal Operating Mode.", status.OpMode);
            Assert.Equal(3, status.SatComVolume);
            Assert.True(status.IOStatus[RequestSystemStatusOperation.IO.IGN_INPUT]);

            // Sending the emergency-on command switches the reported operating mode.
            var emergency = Run(cb => new RequestToPerformCommandOperation(emergencyOn: true, callback: cb));
            Assert.Equal("Emergency Operating Mode.", emergency.OpMode);
        }

        [Fact]
        public void UpdatesFirmwareThroughTheBootloader()
        {
            string hex = Path.Combine(Path.GetTempPath(), "S12345.hex");
            string[] records = { ":10010000214601360121470136007EFE09D2190140", ":100110002146017E17C20001FF5F16002148011928", ":00000001FF" };
            File.WriteAllLines(hex, records);
            // The bootloader stub is not public, so it is created by reflection with nonPublic set
            // to true.
            var bootloader = (Stream)Activator.CreateInstance(typeof(SkyNodeConnection).Assembly.GetType("Calvarex.Common.Testing.BootloaderTestStream"), true);
            // Streams requested at bootloader speed go to the bootloader stub and every other
            // speed keeps the normal stub; the permanently callback does nothing.
            connection.StreamMethods = new ConnectionMethods(speed => speed == DeviceConstants.USBSpeed.Bootloader ? bootloader : unit, permanently => { });
            var finished = new ManualResetEventSlim();
            int progress = 0;

            manager.QueueFirmwareUpdate(new FirmwareFileHandler(hex), op =>
            {
                var update = (FirmwareUpdateOperation)op;
                progress = Math.Max(progress, update.WriteProgress);
                // The callback fires repeatedly during the update; only a report with no update in
                // progress and empty feedback counts as finished, and the highest progress seen is
                // kept.
                if (!update.FirmwareUpdateInProgress && update.UserFeedback == "")
                    finished.Set();
            });

            Assert.True(finished.Wait(40000));
            Assert.Equal(1, unit.Resets);
            Assert.Equal(100, progress);
            // The bootloader stub must have received every record line in order, each ending in a
            // carriage return.
            Assert.Equal(string.Concat(records.Select(r => r + "\r")), (string)bootloader.GetType().GetField("FileString").GetValue(bootloader));
            Assert.True(connection.IsOpen);

            // This record differs from the first valid one only in its last two characters, so
            // loading the file must fail the checksum check.
            File.WriteAllLines(hex, new[] { ":10010000214601360121470136007EFE09D2190141", records[2] });
            Assert.Equal("Bad checksum", Assert.Throws<InvalidDataException>(() => new FirmwareFileHandler(hex)).Message);
            File.Delete(hex);
        }
    }
}
