/*
 * Tests RestApi calls against a Python fleet-server stub, one per test class. FleetServer copies
 * the sample data into a fresh temp folder, starts the stub on a free loopback port, points the
 * static RestApi.ServerUrl at it and blocks until the port accepts connections. Dispose stops the
 * stub and deletes the copy. The tests use the shared RestApi.Instance and read or edit files in
 * the copy, either to see what the server stored or to change what it answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Calvarex.Common.REST;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calvarex.Tests
{
    /// <summary>Runs stubs/fleet_server.py on a free loopback port over a copy of stubs/fleet-data.</summary>
    public sealed class FleetServer : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "fleet-" + Guid.NewGuid());
        private readonly Process process;

        public FleetServer()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries, one directory at a time, until it finds a folder
            // that contains stubs/fleet_server.py.
            while (!File.Exists(Path.Combine(root, "stubs", "fleet_server.py")))
                root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            var sample = Path.Combine(root, "stubs", "fleet-data");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Substring keeps the path relative to fleet-data, including its leading
                // separator, so the copy keeps the sample's folder layout under Data.
                var copy = Data + file.Substring(sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            int port = FreePort();
            process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(root, "stubs", "fleet_server.py")}\" {port} \"{Data}\"") { UseShellExecute = false });
            // ServerUrl is static, so every RestApi user in the process now talks to this stub.
            RestApi.ServerUrl = $"http://127.0.0.1:{port}/";
            for (int i = 0; ; i++)
            {
                // Retries up to 100 times, 100 ms apart (about ten seconds); on the 101st failure
                // the exception filter no longer matches and the SocketException escapes, failing
                // the fixture.
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read back and released at
            // once for the caller to reuse.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            process.Kill();
            // Waiting for exit before the recursive delete means the stub no longer uses the data
            // files when they are removed.
            process.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    // One collection with ProcessJobTests: both point the shared RestApi at their own server.
    [Collection("FleetServer")]
    public class RestApiTests : IClassFixture<FleetServer>
    {
        private readonly FleetServer server;
        private readonly RestApi api = RestApi.Instance;

        public RestApiTests(FleetServer server)
        {
            this.server = server;
            // xUnit builds a new instance for each test, so every test starts with the right
            // password even after LoginCheck set a wrong one.
            api.SetCredentials("pilot", "secret", false);
            api.BaseStationName = "Hangar 2";
        }

        private bool LoginCheck(string password)
        {
            var answer = new TaskCompletionSource<bool>();
            // TrySetResult ignores any later login responses once the first has set the result.
            RestApi.LoginCheckResponseEventHandler handler = (s, e) => answer.TrySetResult(e.IsLoginOK);
            api.ResponseReceived += handler;
            api.SetCredentials("pilot", password, false);
            api.LoginCheckAsync();
            Assert.True(answer.Task.Wait(20000));
            // The handler is removed so that later checks do not also complete this finished
            // source.
            api.ResponseReceived -= handler;
            return answer.Task.Result;
        }

        [Fact]
        public void LoginCheckAcceptsOnlyTheRightPassword()
        {
            Assert.True(LoginCheck("secret"));
            Assert.False(LoginCheck("wrong"));
        }

        [Fact]
        public void UnitMetadataComesWithItsVehicle()
        {
            var unit = api.GetDevices().Single();
            Assert.Equal("41234", unit.ESN);
            Assert.Equal("1.34", unit.Firmware);
            Assert.Equal("N172EX", unit.CurrentVehicle.Name);
            Assert.Equal("Cessna", unit.CurrentVehicle.Make);
        }

        [Fact]
        public void BaseStationInfoSetsUpdateAndUploadFlags()
        {
            api.GetBSSInfo();
            // With the sample bss.json the server reports a newer version and leaves uploads
            // enabled.
            Assert.True(api.NewVersionAvailable);
            Assert.False(api.UploadDisabled);

            // Raising the minimum version the server reports to 9.0.0 must make GetBSSInfo disable
            // uploads; the edited file stays in the fixture's data for the rest of the class.
            File.WriteAllText(Path.Combine(server.Data, "bss.json"), "{\"minimum_version\": \"9.0.0\", \"current_version\": \"9.0.0\"}");
            api.GetBSSInfo();
            Assert.True(api.UploadDisabled);
        }

        [Fact]
        public void UploadedLogIsHeldAndListedInProcessingInfoWithTheTemplate()
        {
            var log = new byte[] { 1, 2, 3, 0, 255 };
            api.UploadLogFile("41234", "LOG0001.BIN", log);
            // The stub stores uploads under raw_logs/<serial>/<name>, and the stored bytes must
            // match exactly, including 0 and 255.
            Assert.Equal(log, File.ReadAllBytes(Path.Combine(server.Data, "raw_logs", "41234", "LOG0001.BIN")));

            // The URL form the processing-info and template calls of ObdeNoRestApiController use.
            var now = DateTime.UtcNow;
            // The range spans one hour either side of now, each end written as 14 digits; for
            // example, with now at 10:15:00 UTC it runs from 09:15:00 to 11:15:00 of the same day.
            var range = now.AddHours(-1).ToString("yyyyMMddHHmmss") + "-" + now.AddHours(1).ToString("yyyyMMddHHmmss");
            var info = JObject.Parse(api.Get("obdeno/41234/processing_info/" + range, null).Response);
            var file = info["raw_log_files"].Single();
            Assert.Equal("LOG0001.BIN", (string)file["filename"]);
            Assert.Equal("Hangar 2", (string)file["uploaded_source"]);
            // template_string is itself a JSON text, so it is parsed a second time to read the
            // template's name.
            Assert.Equal("C172 basic", (string)JObject.Parse((string)info["template_string"])["name"]);
            Assert.Equal("N172EX", (string)info["vehicle"]["name"]);

            // The template call sends the time as a header, with milliseconds, instead of in the
            // path.
            var template = api.Get("obdeno/41234/template", new Dictionary<string, string> { { "ObdeNo-Time", now.ToString("yyyyMMddHHmmss.fff") } });
            Assert.Equal("N172EX", template.ResponseHeaders.Get("ObdeNo-Vehicle-Name"));
            // The template body must equal the template_string the processing-info call returned.
            Assert.Equal(info["template_string"].ToString(), template.Response);
        }

        [Fact]
        public void UnreachableServerFailsTheLoginCheckAndTheCalls()
        {
            var url = RestApi.ServerUrl;
            // The port is free at the moment it is picked, so nothing is listening there and every
            // call must fail to connect.
            RestApi.ServerUrl = $"http://127.0.0.1:{FleetServer.FreePort()}/";
            try
            {
                Assert.False(LoginCheck("secret"));
                // A failed login check reports false, while GetDevices lets the WebException
                // escape.
                Assert.Throws<WebException>(() => api.GetDevices());
            }
            finally
            {
                // ServerUrl is restored because it is static and the other tests need the stub.
                RestApi.ServerUrl = url;
            }
        }
    }
}
