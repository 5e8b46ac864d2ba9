/*
 * Checks that the client-side ControlInterface, joined to the service a BaseStation fixture
 * started, lists the unit and reads and writes the service settings. The test first rewrites the
 * test process's own config so that the client's net.tcp endpoint is the one the fixture gave the
 * service. It then subscribes to the client's events and feeds each event into a
 * BlockingCollection. Next drains those collections one item at a time, with a timeout, until an
 * item matches.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using Calvarex.ObdeNo.DaldaTix;
using Calvarex.ObdeNo.Win.Settings;
using Calvarex.ObdeNo.WinClient.Service;
using Xunit;

namespace Calvarex.Tests
{
    /// <summary>The client's link: ControlInterface on the running service, as the main window joins it.</summary>
    [Collection("service")]
    public class ClientLinkTests : IClassFixture<BaseStation>
    {
        private readonly BaseStation station;

        public ClientLinkTests(BaseStation station)
        {
            this.station = station;
        }

        [Fact]
        public void ClientSeesTheUnitAndLoadsAndSavesTheServiceSettings()
        {
            // Waits until the fixture's unit is connected over WiFi and idle, so the details
            // request below has a unit to report.
            station.Idle();
            // The client's endpoint is moved to the port this station's service opened.
            var service = File.ReadAllText(Path.Combine(station.Temp, "service", "CalvarexObdeNoWinService.exe.config"));
            var config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // Every net.tcp URL in the test process's config is replaced with the first one found
            // in the copied service config, which holds the port the fixture chose.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "net\\.tcp://[^\"]+", Regex.Match(service, "net\\.tcp://[^\"]+").Value));

            var details = new BlockingCollection<ObdeNoDetails>();
            var settings = new BlockingCollection<BaseStationSettings>();
            var client = ControlInterface.Instance;
            // Each event carries a list of units, so units are queued one by one for Next to match
            // individually.
            client.ObdeNoDetails += (sender, e) => { foreach (var unit in e.Details) details.Add(unit); };
            client.ServiceSettings += (sender, e) => settings.Add(e.Settings);
            // The handlers are attached before Connect, so callbacks that arrive as soon as the
            // link opens are still captured.
            client.Connect();

            client.GetAllObdeNoDetails();
            // Serial, WiFi method and firmware 1.0.30 are the values the fixture wrote into the
            // unit stub's unit.json.
            Next(details, d => d.Serial == BaseStation.SERIAL && d.Method == Common.DeviceAPI.DeviceConstants.ConnectionMethod.WiFi && d.Firmware == "1.0.30");

            client.GetServiceSettings();
            // Takes whatever settings arrive first; "pilot" is the Username in the settings.json
            // the fixture wrote.
            var loaded = Next(settings, s => true);
            Assert.Equal("pilot", loaded.Username);
            loaded.BaseStationName = "client bench";
            client.UpdateServiceSettings(loaded);
            // Skips settings callbacks that still carry the old name until the update is reported
            // back.
            Next(settings, s => s.BaseStationName == "client bench");
            Assert.Contains("client bench", File.ReadAllText(Path.Combine(station.Root, "settings.json")));
        }

        private static T Next<T>(BlockingCollection<T> arrived, Func<T, bool> match)
        {
            T item;
            // Each TryTake may wait up to 60 seconds, and every non-matching item starts a fresh
            // wait, so the test fails only when nothing at all arrives within a minute.
            do Assert.True(arrived.TryTake(out item, 60000), "nothing arrived"); while (!match(item));
            return item;
        }
    }
}
