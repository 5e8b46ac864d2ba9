using System;
using System.IO;
using System.Linq;
using System.Threading;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.NewSkyNode;
using Calvarex.Common.RC6000AS;
using Calvarex.Common.SkyNode;
using Calvarex.Common.SkyNodePTT;
using Calvarex.Common.Utilities.Streams;
using Calvarex.Common.Testing;
using Calvarex.Common.ViewModels;
using Calvarex.Stubs;
using Xunit;

namespace Calvarex.Tests
{
    public class DeviceFamilyTests
    {
        /// <summary>
        /// Polls every 20 ms for up to ten seconds, then asserts the condition once more, so a
        /// condition that never holds fails the test instead of hanging it.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        // Identifies the unit on the stream through CalbefenDeviceConnectionFactory and returns
        // the view model the factories pick for it.
        private static DeviceViewModel Open(Stream stream)
        {
            // Assert.NotNull fails the test here when no device family was recognised on the
            // stream.
            ConnectionManager manager = ConnectionManagerFactory.GetConnectionManager(stream);
            Assert.NotNull(manager);
            return DeviceViewModelFactory.GetConnectionManagerViewModel(manager, "test");
        }

        [Theory]
        [InlineData("SkyNode", DeviceConstants.DeviceType.SkyNode, "SkyNodeConnectionManager", "SkyNodeViewModel")]
        [InlineData("ObdeNo", DeviceConstants.DeviceType.ObdeNo, "ObdeNoConnectionManager", "ObdeNoViewModel")]
        [InlineData("NewSkyNode", DeviceConstants.DeviceType.NewSkyNode, "NewSkyNodeConnectionManager", "NewSkyNodeViewModel")]
        [InlineData("PTT", DeviceConstants.DeviceType.PTTSkyNode, "PTTSkyNodeConnectionManager", "PTTSkyNodeViewModel")]
        public void IdentifiesEachFamilyAndDisconnects(string unit, DeviceConstants.DeviceType type, string manager, string viewModel)
        {
            Stream stream = unit == "SkyNode" ? new SkyNodeTestStream()
                : unit == "ObdeNo" ? new ObdeNoTestStream()
                : unit == "NewSkyNode" ? new NewSkyNodeTestStream()
                : (Stream)new PTTSkyNodeTestStream();
            DeviceViewModel vm = Open(stream);
            Assert.Equal(type, vm.DeviceConnectionManager.DeviceType);
            Assert.Equal(manager, vm.DeviceConnectionManager.GetType().Name);
            Assert.Equal(viewModel, vm.GetType().Name);

            // Disconnecting through the view model must also close the manager's connection, which
            // the next assertion checks.
            vm.DisconnectDevice();
            Assert.False(vm.DeviceConnectionManager.Connection.IsOpen);
        }

        [Fact]
        public void NegotiatesASkyNodeDownToItsSlowSpeed()
        {
            var speeds = new System.Collections.Generic.List<DeviceConstants.USBSpeed>();
            var methods = new ConnectionMethods(speed => { speeds.Add(speed); return new SkyNodeTestStream(); }, permanently => { });
            // A stream that answers nothing until it gets ESC, as a unit at another speed would.
            ConnectionManager manager = ConnectionManagerFactory.GetConnectionManager(new ObdeNoTestStream(), methods);
            Assert.IsType<SkyNodeConnectionManager>(manager);
            // Expects exactly one speed change, to SkyNodeSlow; any further attempt or another
            // speed would show up in the joined list.
            Assert.Equal("SkyNodeSlow", string.Join(",", speeds.ToArray()));
            // The manager's connection must keep the very ConnectionMethods instance passed to the
            // factory.
            Assert.Same(methods, manager.Connection.StreamMethods);
            manager.CloseConnection();
        }

        [Fact]
        public void BrowsesTheNewSkyNodePhonebook()
        {
            var unit = new NewSkyNodePhonebookTestStream();
            // A number that fills its 16-byte field, with no NUL after it.
            unit.Directories[2].Children.Add(new NewSkyNodePhonebookTestStream.Node { Name = "Oakland Oceanic", Number = "+123456789012345", Priority = 2, Airport = "KZAK" });
            var manager = (NewSkyNodeConnectionManager)Open(unit).DeviceConnectionManager;
            var done = new ManualResetEventSlim();
            // The completion callback sets the event; the wait gives it five seconds and fails the
            // test otherwise.
            manager.RequestPhonebook(op => done.Set());
            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { "Dispatch", "Maintenance", "Denver Center", "Oakland Oceanic" }, manager.GetPhonebookEntries().Select(e => e.Name));
            Assert.Equal("+15559870000", manager.GetPhonebookEntries()[2].PhoneNumber);
            Assert.Equal("+123456789012345", manager.GetPhonebookEntries()[3].PhoneNumber);
            manager.CloseConnection();
        }

        [Fact]
        public void PollsNewSkyNodeStatus()
        {
            var vm = (NewSkyNodeViewModel)Open(new NewSkyNodeTestStream());
            // Waits until GPS data has arrived and input DIN1 reads true, which shows the status
            // polls have come back.
            WaitFor(() => vm.GpsData != null && vm.IOStatus.Single(i => i.InputName == "DIN1").State == true);
            Assert.True(vm.GpsOnline && vm.SatComOnline);
            Assert.Equal("300123456789012", vm.IMEI);
            Assert.Equal(3, vm.SatComSignalStrength);
            vm.DisconnectDevice();
        }

        [Fact]
        public void ChangesPTTModeAndTakesTheFloor()
        {
            var stream = new PTTSkyNodeTestStream();
            var vm = (PTTSkyNodeViewModel)Open(stream);
            // The test then waits for the stream's own mode to change before asking for the mode,
            // so the view model reads back the new one.
            vm.ChangeMode(null);
            WaitFor(() => stream.DeviceMode == PTTDeviceMode.PushToTalk);
            vm.RequestMode();
            WaitFor(() => vm.Mode == PTTDeviceMode.PushToTalk && vm.TalkGroups.Count == 15);
            Assert.Equal("Group 3", vm.TalkGroups[3].Name);

            vm.RequestTalkGroupFloor();
            // Floor request and release are each observed only through the view model's Talking
            // flag.
            WaitFor(() => vm.Talking);
            vm.ReleaseTalkGroupFloor();
            WaitFor(() => !vm.Talking);
            vm.DisconnectDevice();
        }

        // A PTT unit that announces a voice call on group 2 ahead of its floor reply.
        private class AnnouncingPTT : PTTSkyNodeTestStream
        {
            protected override byte[] selectReply(byte[] command)
            {
                if (command[1] == DeviceConstants.PTT_COMMAND && command[2] == DeviceConstants.PTT_REQUEST_TALK_GROUP_FLOOR)
                    replyQueue.Enqueue(AddCRC(AddLength(new byte[] { DeviceConstants.SKYNODE_ATTN, DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_GROUP_VOICE_START, 0, 0, 2, (byte)'G', 0, 0 })));
                return base.selectReply(command);
            }
        }

        [Fact]
        public void PTTNotificationsReachTheViewModel()
        {
            var vm = (PTTSkyNodeViewModel)Open(new AnnouncingPTT());
            // No notification has arrived before the floor request, so TalkGroupActive starts
            // false.
            Assert.False(vm.TalkGroupActive);
            vm.RequestTalkGroupFloor();
            WaitFor(() => vm.TalkGroupActive);
            vm.DisconnectDevice();
        }

        [Fact]
        public void UpdatesTheRC6000ASDisplayAndReportsKeys()
        {
            // The display unit has no view model: its manager is driven directly.
            var stream = new RC6000ASTestStream();
            // The display unit is identified by the connection factory alone; no view model
            // factory step follows.
            var manager = (RC6000ASConnectionManager)ConnectionManagerFactory.GetConnectionManager(stream);
            Assert.Equal(DeviceConstants.DeviceType.RC6000AS, manager.DeviceType);
            DeviceConstants.CDUKeyTypes? key = null;
            CDUOperation configuration = null;
            // The handler keeps the key carried by each CDUKeyNotification.
            manager.RegisterForNotifications(typeof(CDUKeyNotification), n => key = ((CDUKeyNotification)n).Key);
            manager.SetupKeyEvents(true);
            manager.UpdateDisplay(1, 2, "HELLO");
            // Row 1 from column 2: two leading spaces, HELLO, then 13 spaces to fill the 20
            // columns.
            WaitFor(() => stream.DisplayRow(1) == "  HELLO             ");

            // A key press is reported ahead of the unit's next reply.
            stream.PressKey(DeviceConstants.CDUKeyTypes.KEYPAD_5);
            // The queued press is only sent when the next command arrives, so this configuration
            // request is what brings the key report.
            manager.ConfigureDisplay(12, DeviceConstants.CDU_LED_State.LED_ON, DeviceConstants.CDU_LED_State.LED_NO_CHANGE, o => configuration = (CDUOperation)o);
            WaitFor(() => configuration != null && key == DeviceConstants.CDUKeyTypes.KEYPAD_5);
            Assert.Equal(12, configuration.Brightness);
            Assert.Equal(new[] { DeviceConstants.CDU_LED_State.LED_ON, DeviceConstants.CDU_LED_State.LED_OFF }, configuration.LEDState);
            manager.CloseConnection();
            Assert.False(manager.Connection.IsOpen);
        }

        [Fact]
        public void PhoneServiceDialsAnswersAndHangsUp()
        {
            var unit = new SkyNodeTestStream();
            var vm = (SkyNodeViewModel)Open(unit);
            vm.PhoneService.DialNumber("5551234");
            WaitFor(() => unit.CallState == DeviceConstants.CallState.CONNECTED && !vm.Phone.UIBusy);
            // Dialling "5551234" is expected to reach both the unit and the view model as
            // "+5551234".
            Assert.Equal("+5551234", unit.LastDialled);
            Assert.Equal("+5551234", vm.Phone.DialedPhoneNumber);

            vm.PhoneService.HangupPhone();
            // After hanging up, the view model's DialedPhoneNumber is expected to be cleared to
            // "".
            WaitFor(() => unit.CallState == DeviceConstants.CallState.IDLE && vm.Phone.DialedPhoneNumber == "");

            unit.CallState = DeviceConstants.CallState.RINGING;
            vm.PhoneService.AnswerCall();
            WaitFor(() => unit.CallState == DeviceConstants.CallState.CONNECTED && !vm.Phone.UIBusy);
            vm.DisconnectDevice();
        }

        [Theory]
        [InlineData("fw.txt", DeviceViewModel.FileValid.Error)]
        [InlineData("fw-MODA.bin", DeviceViewModel.FileValid.Warning)]
        [InlineData("fw-MODC.bin", DeviceViewModel.FileValid.Success)]
        public void ValidatesFirmwareFilesBeforeUpload(string file, DeviceViewModel.FileValid expected)
        {
            DeviceViewModel vm = Open(new ObdeNoTestStream());
            vm.FirmwareFilePath = file;
            Assert.Equal(expected, vm.ValidateFirmwareFile(out string message));
            vm.DisconnectDevice();
        }

        [Fact]
        public void EmptyConfigFileIsValidatedAsNotForThisUnit()
        {
            var vm = (ObdeNoViewModel)Open(new ObdeNoTestStream());
            // A fresh temporary path keeps parallel or repeated runs apart; the file is deleted
            // after disconnecting.
            vm.ConfigFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
            File.WriteAllBytes(vm.ConfigFilePath, new byte[0]);
            // A config file with no bytes at all is expected to give Warning, not Error.
            Assert.Equal(DeviceViewModel.FileValid.Warning, vm.ValidateConfigFile(out string message));
            vm.DisconnectDevice();
            File.Delete(vm.ConfigFilePath);
        }
    }
}
