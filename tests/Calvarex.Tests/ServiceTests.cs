/*
 * Runs a real base-station service end to end through its duplex WCF endpoint, with stubs standing
 * in for the fleet server and the unit. BaseStation starts the fleet stub and copies the service
 * build into a temp folder. It then rewrites the copied config to use free ports and writes the
 * machine-wide settings.json. After that it starts mono-service, opens the duplex channel with
 * itself as the callback target and, once the first fleet sync has listed the unit, starts the
 * unit stub. Every callback is appended to a list guarded by lock and Monitor, and Wait and
 * Details consume matching entries from it. One station serves every test in the class, so most
 * tests first wait for the unit to be connected and idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Calvarex.Common.REST;
using Calvarex.ObdeNo.Win.ServiceController;
using Newtonsoft.Json.Linq;
using ObdeNo.IMUCalibration;
using Xunit;

namespace Calvarex.Tests
{
    /// <summary>
    /// The base station as the README starts it (mono-service, over a copy of its output with the
    /// endpoint and fleet-server addresses on free ports), the fleet-server and unit stand-ins, and
    /// a duplex client that records every callback.
    /// </summary>
    public sealed class BaseStation : IDisposable, IControllerDuplexCallback
    {
        public const string SERIAL = "41234";
        /// <summary>
        /// Field initialisers run before the constructor body, so the fleet stub is already
        /// running, and RestApi.ServerUrl already points at it, when the service config is
        /// rewritten.
        /// </summary>
        public readonly FleetServer Fleet = new FleetServer();
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "station-" + Guid.NewGuid());
        public readonly string Unit, Backup;
        /// <summary>
        /// A fixed machine-wide folder that the service reads settings.json and Meta from, which is
        /// why runs on one machine take turns.
        /// </summary>
        public readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Harbor Instruments", "ObdeNoBaseStation_r2");
        public readonly IControllerDuplex Service;
        private readonly List<Process> processes = new List<Process>();
        private readonly TcpListener turn;
        /// <summary>
        /// Callbacks in arrival order as name and arguments; every access holds the lock on this
        /// list, and Add pulses it for Wait.
        /// </summary>
        private readonly List<KeyValuePair<string, object[]>> calls = new List<KeyValuePair<string, object[]>>();

        public BaseStation()
        {
            // The project root is one per machine, so runs of these tests take turns, holding a
            // loopback port that the system frees if a run dies.
            for (turn = new TcpListener(IPAddress.Loopback, 47831); ; Thread.Sleep(1000))
            {
                // Start throws while another run holds the port, so this retries once a second
                // until that run stops its listener or dies.
                try { turn.Start(); break; }
                catch (SocketException) { }
            }
            Unit = Directory.CreateDirectory(Path.Combine(Temp, "unit")).FullName;
            Backup = Directory.CreateDirectory(Path.Combine(Temp, "backup")).FullName;
            // The unit stub reads its identity from unit.json; the same serial and firmware appear
            // in the tests' assertions.
            File.WriteAllText(Path.Combine(Unit, "unit.json"), "{\"serial\": \"41234\", \"firmware\": \"1.0.30\", \"hardware\": \"2\", \"protocol\": 262}");
            int endpoint = FleetServer.FreePort(), wifi;
            // Each FreePort call releases its port, so two calls can return the same number;
            // redrawing keeps the service endpoint and the unit's WiFi port apart.
            do wifi = FleetServer.FreePort(); while (wifi == endpoint);

            var bin = Directory.CreateDirectory(Path.Combine(Temp, "service")).FullName;
            var here = AppDomain.CurrentDomain.BaseDirectory;
            // Only the DLLs and the files starting with the service's exe name are copied, so the
            // copied config can be edited without touching the build output.
            foreach (var file in Directory.GetFiles(here, "*.dll").Concat(Directory.GetFiles(here, "CalvarexObdeNoWinService.exe*")))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            var config = Path.Combine(bin, "CalvarexObdeNoWinService.exe.config");
            // The default endpoint port and the default fleet URL in the config are replaced with
            // this run's endpoint and the stub's URL.
            File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:8523", "127.0.0.1:" + endpoint).Replace("http://127.0.0.1:8750/", RestApi.ServerUrl));

            // Removing Meta discards metadata a previous run left behind.
            if (Directory.Exists(Path.Combine(Root, "Meta"))) Directory.Delete(Path.Combine(Root, "Meta"), true);
            Directory.CreateDirectory(Root);
            // Settings point the service at this run's WiFi port and backup folder, with USB off
            // and backup on; the username and password match the fleet stub's account.
            File.WriteAllText(Path.Combine(Root, "settings.json"), $"{{\"Username\": \"pilot\", \"Password\": \"secret\", \"BaseStationName\": \"bench\", \"WiFiPort\": {wifi}, \"USBEnabled\": false, \"BackupEnabled\": true, \"BackupPath\": \"{Backup}\"}}");

            // The lock file lives in the run's temp folder so mono-service does not collide with
            // another instance's lock.
            Start("mono-service", $"--no-daemon -l:\"{Temp}/lock\" -d:\"{bin}\" \"{bin}/CalvarexObdeNoWinService.exe\"");
            // InstanceContext(this) routes the service's callbacks to this object's callback
            // methods; 1 << 26 permits messages up to 67,108,864 bytes.
            var factory = new DuplexChannelFactory<IControllerDuplex>(new InstanceContext(this),
                new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 1 << 26 }, "net.tcp://127.0.0.1:" + endpoint + "/ObdeNoBaseStation");
            for (int i = 0; Service == null; i++)
            {
                // Retries up to 60 times, 500 ms apart, while the service is still starting; the
                // 61st failure is no longer caught and fails the fixture.
                try { Service = factory.CreateChannel(); ((ICommunicationObject)Service).Open(); }
                catch (Exception) when (i < 60) { Service = null; Thread.Sleep(500); }
            }
            // The unit starts once the first fleet sync has listed it, so that sync's meta update
            // cannot overwrite the details of the unit's first connection.
            Details(d => true);
            // The unit stub listens on the WiFi port written into settings.json and serves the
            // files under Unit.
            Start("python3", $"\"{Stub("obdeno_unit.py")}\" \"{Unit}\" --port {wifi} --wake 7");
        }

        private static string Stub(string name)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries, one directory at a time, until it finds a stubs
            // folder holding the named file.
            while (!File.Exists(Path.Combine(root, "stubs", name)))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            return Path.Combine(root, "stubs", name);
        }

        private void Start(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
            // The variable is set for every process the fixture starts.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Each process is kept so that Dispose can kill it.
            processes.Add(Process.Start(info));
        }

        /// <summary>Waits for a callback named name whose arguments pass match; returns them.</summary>
        public object[] Wait(string name, Func<object[], bool> match, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            lock (calls)
            {
                while (true)
                {
                    // FirstOrDefault on KeyValuePair returns a default pair with a null Value when
                    // nothing matches, which the next line tests.
                    var hit = calls.FirstOrDefault(c => c.Key == name && match(c.Value));
                    // The hit is removed so that a later Wait for the same name needs a new
                    // callback.
                    if (hit.Value != null) { calls.Remove(hit); return hit.Value; }
                    var left = end - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "no " + name + " callback");
                    // Monitor.Wait releases the lock until Add pulses or the remaining time runs
                    // out, then the search runs again.
                    Monitor.Wait(calls, left);
                }
            }
        }

        /// <summary>Asks for the unit's details every half second until they pass match.</summary>
        public JObject Details(Func<JObject, bool> match, int seconds = 90)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                // Earlier detail callbacks are dropped before each request, so only answers to
                // this request count.
                lock (calls) calls.RemoveAll(c => c.Key == "ObdeNoDetails");
                Service.GetObdeNoDetails(SERIAL);
                Thread.Sleep(500);
                lock (calls)
                {
                    // Each callback carries a list of JSON strings; entries for other serials are
                    // skipped.
                    var found = calls.Where(c => c.Key == "ObdeNoDetails").SelectMany(c => (List<string>)c.Value[0]).Select(JObject.Parse)
                        .FirstOrDefault(d => (string)d["serial"] == SERIAL && match(d));
                    if (found != null) return found;
                }
                // The check follows the search, so a match found on the last round still returns
                // before the time limit is enforced.
                Assert.True(DateTime.UtcNow < end, "details never matched");
            }
        }

        /// <summary>Waits until the unit is connected over WiFi (since after) with nothing running.</summary>
        public JObject Idle(DateTime after = default(DateTime))
        {
            // With the default after, any connection time passes; passing an earlier
            // last_connected demands a newer connection than that one.
            return Details(d => (int)d["method"] == 2 && !(bool)d["busy"] && (string)d["state_label"] == "Connected, Idle." && (DateTime)d["last_connected"] > after);
        }

        public static void Until(Func<bool> done, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 200 ms and fails the test once the limit passes.
            while (!done()) { Assert.True(DateTime.UtcNow < end, "timed out"); Thread.Sleep(200); }
        }

        public string Write(string folder, string name, int size)
        {
            var bytes = new byte[size];
            // The seed comes from the name, so a given name gives the same bytes within a run.
            new Random(name.GetHashCode()).NextBytes(bytes);
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private void Add(string name, params object[] args)
        {
            // PulseAll wakes every waiter so each can check whether its callback arrived.
            lock (calls) { calls.Add(new KeyValuePair<string, object[]>(name, args)); Monitor.PulseAll(calls); }
        }

        /// <summary>
        /// Each callback is stored with its arguments in parameter order; tests index them that
        /// way, for example a[2] and a[3] of ProgressUpdate are current and max.
        /// </summary>
        public void Message(MessageType msgType, string message) { Add("Message", msgType, message); }
        public void ServiceSettings(string settings) { Add("ServiceSettings", settings); }
        public void ObdeNoDetails(List<string> obdenoDetails) { Add("ObdeNoDetails", obdenoDetails); }
        public void ServiceStatus(string status) { Add("ServiceStatus", status); }
        public void ProgressUpdate(string taskKey, string taskLabel, int current, int max) { Add("ProgressUpdate", taskKey, taskLabel, current, max); }
        public void CalibrationStateChange(string serial, CalibrationStates state, string message) { Add("CalibrationStateChange", serial, state, message); }
        public void ROSEUpdate(string serial, string values) { Add("ROSEUpdate", serial, values); }
        public void MenuModeMessages(string serial, string messages) { Add("MenuModeMessages", serial, messages); }

        public void Dispose()
        {
            // Processes are killed before the temp tree is deleted, and turn is released last so
            // the next run starts only after this cleanup.
            foreach (var process in processes) { process.Kill(); process.WaitForExit(); }
            Fleet.Dispose();
            Directory.Delete(Temp, true);
            turn.Stop();
        }
    }

    /// <summary>Runs alone: its fleet server sets RestApi.ServerUrl, which RestApiTests share.</summary>
    [CollectionDefinition("service", DisableParallelization = true)]
    public class ServiceCollection
    {
    }

    [Collection("service")]
    public class ServiceTests : IClassFixture<BaseStation>
    {
        private readonly BaseStation station;
        private readonly IControllerDuplex service;
        private const string SERIAL = BaseStation.SERIAL;

        public ServiceTests(BaseStation station)
        {
            this.station = station;
            service = station.Service;
        }

        private string UnitFile(string folder, string name) { return Path.Combine(station.Unit, folder, name); }

        [Fact]
        public void SettingsAreReadAndUpdated()
        {
            // The service answers with a ServiceSettings callback holding the settings as JSON.
            service.GetServiceSettings();
            var settings = JObject.Parse((string)station.Wait("ServiceSettings", a => true)[0]);
            Assert.Equal("bench", (string)settings["BaseStationName"]);

            settings["BaseStationName"] = "bench 2";
            service.UpdateServiceSettings(settings.ToString());
            // The update is reported back through a ServiceSettings callback carrying the new
            // name.
            station.Wait("ServiceSettings", a => ((string)a[0]).Contains("bench 2"));
            Assert.Contains("bench 2", File.ReadAllText(Path.Combine(station.Root, "settings.json")));
            // An update must also be followed by a ServiceStatus callback.
            station.Wait("ServiceStatus", a => true);
        }

        [Fact]
        public void ConnectedUnitReportsItsDetailsAndFleetMetadata()
        {
            var details = station.Idle();
            Assert.Equal("1.0.30", (string)details["firmware"]);
            // tail is the unit's vehicle name from the fleet stub, so it is present only once
            // metadata has been merged.
            Assert.False(string.IsNullOrEmpty((string)details["tail"]));
            Assert.True((long)details["total_kb"] > 0);
        }

        [Fact]
        public void MetadataSyncBringsFleetChanges()
        {
            station.Idle();
            var vehicles = Path.Combine(station.Fleet.Data, "vehicles.json");
            // Renames the vehicle in the fleet stub's data so that a sync has something new to
            // bring.
            File.WriteAllText(vehicles, File.ReadAllText(vehicles).Replace("\"N172EX\"", "\"N9SYNC\""));
            service.SynchroniseMetaData();
            station.Details(d => (string)d["tail"] == "N9SYNC");
        }

        [Fact]
        public void AllLogsAreDownloadedBackedUpUploadedAndDeleted()
        {
            station.Idle();
            var logs = new[] { "12340101.L00", "12340101.001" };
            // The logs are written into the unit stub's log folder, where the service downloads
            // from.
            foreach (var log in logs) station.Write(Path.Combine(station.Unit, "log"), log, 3000);

            service.DownloadAllLogs(SERIAL);
            foreach (var log in logs)
            {
                // Each log must reach the backup folder with the unit's bytes and also be uploaded
                // under raw_logs for the serial.
                BaseStation.Until(() => File.Exists(Path.Combine(station.Backup, log)));
                Assert.Equal(File.ReadAllBytes(UnitFile("log", log)), File.ReadAllBytes(Path.Combine(station.Backup, log)));
                BaseStation.Until(() => File.Exists(Path.Combine(station.Fleet.Data, "raw_logs", SERIAL, log)));
            }

            // Waits for the transfer to end before deleting, since the unit is busy until then.
            station.Idle();
            service.DeleteAllLogs(SERIAL);
            BaseStation.Until(() => !Directory.EnumerateFiles(Path.Combine(station.Unit, "log")).Any());
        }

        [Fact]
        public void TraceLogsAreWrittenToTheChosenFolder()
        {
            station.Idle();
            // Trace files live in the unit's trace folder, apart from the logs.
            var trace = station.Write(Path.Combine(station.Unit, "trace"), "12340007.0A1", 2000);
            var folder = Directory.CreateDirectory(Path.Combine(station.Temp, "traces")).FullName;
            service.DownloadTraceLogs(SERIAL, folder);
            var copy = Path.Combine(folder, "12340007.0A1");
            BaseStation.Until(() => File.Exists(copy));
            Assert.Equal(File.ReadAllBytes(trace), File.ReadAllBytes(copy));
        }

        [Fact]
        public void ReadoutOfTheNewestLogIsSent()
        {
            station.Idle();
            // With no logs on the unit, a readout must report that no data was received.
            foreach (var log in Directory.GetFiles(Path.Combine(station.Unit, "log"))) File.Delete(log);
            service.GetReadout(SERIAL);
            station.Wait("ROSEUpdate", a => (string)a[0] == SERIAL && ((string)a[1]).StartsWith("No data received during readout."));
            // The unit stays connected and answers the next readout.
            station.Write(Path.Combine(station.Unit, "log"), "12340201.L00", 640);
            service.GetReadout(SERIAL);
            var readout = (string)station.Wait("ROSEUpdate", a => (string)a[0] == SERIAL)[1];
            Assert.Contains("Serial", readout);
        }

        /// <summary>
        /// No Idle wait: the menu-mode answer must come back for the serial whether or not the unit
        /// is connected.
        /// </summary>
        [Fact]
        public void MenuModeAnswersWithoutTheUnit()
        {
            service.SendMenuModeMessage(SERIAL, "1");
            station.Wait("MenuModeMessages", a => (string)a[0] == SERIAL);
        }

        [Fact]
        public void MaintenanceModeTurnsOnAndOff()
        {
            station.Idle();
            service.SetMaintenanceMode(SERIAL, true);
            // Each mode change must show up in the next details the service reports.
            station.Details(d => (bool)d["logging_enabled"]);
            service.SetMaintenanceMode(SERIAL, false);
            station.Details(d => !(bool)d["logging_enabled"]);
        }

        [Fact]
        public void FirmwareIsUploadedToTheUnitAndUnknownFilesAreDropped()
        {
            // last_connected of the current connection, kept so that a later connection can be
            // demanded.
            var before = (DateTime)station.Idle()["last_connected"];
            // The cast wraps each index into 0..255, so the firmware is that byte sequence
            // repeated.
            var firmware = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            // The text file is sent first and must not appear anywhere on the unit, while fw2.bin
            // lands in its firmware folder.
            service.UploadFile(SERIAL, "notes.txt", new byte[] { 1, 2, 3 });
            service.UploadFile(SERIAL, "fw2.bin", firmware);
            BaseStation.Until(() => File.Exists(UnitFile("firmware", "fw2.bin")));
            Assert.Equal(firmware, File.ReadAllBytes(UnitFile("firmware", "fw2.bin")));
            Assert.Empty(Directory.GetFiles(station.Unit, "notes.txt", SearchOption.AllDirectories));
            // After the upload the details must show a connection newer than before.
            station.Idle(before);
        }

        [Fact]
        public void QueuedConfigIsAppliedOnTheNextAutoSession()
        {
            station.Idle();
            var config = System.Text.Encoding.ASCII.GetBytes("sample rate 16\n");
            // The config is only queued here, and details report it under queued_config until it
            // is applied.
            service.QueueFirmwareOrConfig(SERIAL, "site.cfg", config);
            station.Details(d => (string)d["queued_config"] == "site.cfg");
            service.SetAutoMode(SERIAL, true);
            station.Details(d => (bool)d["auto_mode"]);

            // Dropping the unit while auto mode is on lets the next session apply the queue; the
            // unit stub writes it as config/config.txt.
            service.DisconnectObdeNo(SERIAL);
            BaseStation.Until(() => File.Exists(UnitFile("config", "config.txt")), 90);
            Assert.Equal(config, File.ReadAllBytes(UnitFile("config", "config.txt")));
            // Once applied, the queued config is cleared to null.
            station.Details(d => d["queued_config"].Type == JTokenType.Null);
            service.SetAutoMode(SERIAL, false);
            station.Details(d => !(bool)d["auto_mode"]);
            // Taken before the second disconnect, so Idle(manual) accepts only a connection made
            // after it.
            var manual = DateTime.UtcNow;
            service.DisconnectObdeNo(SERIAL);
            station.Idle(manual);
        }

        [Fact]
        public void ThumbDriveLogsAreImportedAndFailedUploadsRetried()
        {
            var folder = Path.Combine(station.Temp, "thumb");
            station.Write(folder, "12340301.L00", 1000);
            station.Write(folder, "56780301.L00", 1000);
            service.DownloadFromThumbnail(folder);
            // The import must report progress of two files out of two.
            station.Wait("ProgressUpdate", a => (int)a[2] == 2 && (int)a[3] == 2);

            service.SendQueuedLogFiles();
            BaseStation.Until(() => File.Exists(Path.Combine(station.Fleet.Data, "raw_logs", SERIAL, "12340301.L00")));
            // Unit 45678 is not the account's yet, so its log stays queued until it is, and the
            // service's status counts it.
            BaseStation.Until(() =>
            {
                // Each round asks for the status afresh and consumes one ServiceStatus callback.
                service.GetBaseStationStatus();
                var status = JObject.Parse((string)station.Wait("ServiceStatus", a => true)[0]);
                return !(bool)status["LogUploaderBusy"] && (int)status["QueuedLogCount"] == 1;
            });
            var units = Path.Combine(station.Fleet.Data, "units.json");
            // Appends an account entry for 45678 before the closing bracket; this only has effect
            // if the file ends its array with a newline followed by ].
            File.WriteAllText(units, File.ReadAllText(units).Replace("\n]", ",\n {\"id\": 2, \"esn\": \"45678\", \"account\": \"pilot\"}\n]"));
            service.SendQueuedLogFiles();
            BaseStation.Until(() => File.Exists(Path.Combine(station.Fleet.Data, "raw_logs", "45678", "56780301.L00")));
        }

        [Fact]
        public void CancelStopsADownloadAndDisconnectDropsTheUnit()
        {
            station.Idle();
            // A 3,000,000-byte log keeps the download running long enough for the progress label
            // to name it and for Cancel to arrive before it finishes.
            station.Write(Path.Combine(station.Unit, "log"), "12340401.L00", 3000000);
            service.DownloadAllLogs(SERIAL);
            station.Details(d => ((string)d["progress_label"]).Contains("12340401.L00"));
            service.Cancel(SERIAL);
            station.Details(d => !(bool)d["busy"]);
            // A cancelled download must leave no backup copy.
            Assert.False(File.Exists(Path.Combine(station.Backup, "12340401.L00")));
            // The large log is removed from the unit so that later downloads do not pick it up.
            File.Delete(UnitFile("log", "12340401.L00"));

            service.DisconnectObdeNo(SERIAL);
            // Method 0 is what the details report once the unit has been dropped.
            station.Details(d => (int)d["method"] == 0);
        }

        [Fact]
        public void CalibrationOfAWifiUnitFailsItsPreconditions()
        {
            // The unit is connected over WiFi, so the calibration precondition check must report
            // an error that mentions a USB connection.
            station.Idle();
            service.CheckCalibrationPreconditions(SERIAL);
            var change = station.Wait("CalibrationStateChange", a => (string)a[0] == SERIAL);
            Assert.Equal(CalibrationStates.ERROR, change[1]);
            Assert.Contains("USB connection", (string)change[2]);
        }
    }
}
