/*
 * Tests magnetometer calibration in two ways. The first two tests work in process: level turns are
 * built from known soft- and hard-iron values and passed to the calibration routine and the
 * quality measure, and the tests check that those values come back. The other tests work end to
 * end: ImuUnit starts the Python unit script from a temporary copy of a sample folder, connects it
 * over loopback TCP, and the tests drive the calibration managers through their commands. Each
 * ImuUnit owns a process, a socket and a temporary folder, so it must be disposed to kill the
 * process and delete the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.ObdeNo;
using Calvarex.Common.Utilities;
using Calvarex.ObdeNo.DaldaTix.MetaCache;
using Calvarex.ObdeNo.Win;
using Newtonsoft.Json.Linq;
using ObdeNo.IMUCalibration;
using Xunit;

namespace Calvarex.Tests
{
    /// <summary>
    /// Runs stubs/obdeno_unit.py over a copy of data/imu-unit (its unit.json changed by edit),
    /// connected to a loopback listener, and identifies it on a stream marked as the given method.
    /// </summary>
    public sealed class ImuUnit : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own unit.json and calibration output, so
        /// tests that run at the same time do not share files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "imu-unit-" + Guid.NewGuid());
        public readonly JObject Json;
        public readonly ObdeNoConnection Connection;
        private readonly Process process;
        private readonly TcpClient client;

        public ImuUnit(DeviceConstants.ConnectionMethod method, Action<JObject> edit = null)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the build output folder until one holds stubs/obdeno_unit.py. If no
            // parent has it, GetDirectoryName ends at null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "stubs", "obdeno_unit.py")))
                root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            var sample = Path.Combine(root, "tests", "Calvarex.Tests", "data", "imu-unit");
            Directory.CreateDirectory(Path.Combine(Folder, "log"));
            File.Copy(Path.Combine(sample, "log", "GPS00001.LOG"), Path.Combine(Folder, "log", "GPS00001.LOG"));
            Json = JObject.Parse(File.ReadAllText(Path.Combine(sample, "unit.json")));
            // The edit runs before the file is written, so the script starts with the changed
            // values, and Json keeps them for the tests' expected values.
            edit?.Invoke(Json);
            File.WriteAllText(Path.Combine(Folder, "unit.json"), Json.ToString());

            // Port 0 lets the system pick a free port, which is handed to the script on its
            // command line. AcceptTcpClient then blocks until the script connects, and the
            // listener takes only that one connection.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "obdeno_unit.py")}\" \"{Folder}\" --port {((IPEndPoint)listener.LocalEndpoint).Port}") { UseShellExecute = false, RedirectStandardOutput = true });
            client = listener.AcceptTcpClient();
            listener.Stop();
            var stream = client.GetStream();
            stream.SetDescription(method, "ObdeNo unit stand-in");
            Connection = new ObdeNoConnection(stream);
            Assert.True(Connection.QueryTarget());
        }

        public void Dispose()
        {
            // The process is killed and waited for before the folder is deleted, so nothing is
            // still writing into it.
            client.Close();
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class CalibrationTests
    {
        // Soft iron (symmetric, area-keeping) and hard iron the samples are built with:
        // true field = Soft * (reading - Offset).
        static readonly double[,] Soft = { { 1.2, 0.15, 0 }, { 0.15, 1.0225 / 1.2, 0 }, { 0, 0, 1 } };
        static readonly double[] Offset = { 0.3, -0.2, 0 };
        // Board turned 90 degrees about z on the unit: R maps board axes to unit axes (column-major).
        static readonly double[] Mounting = { 0, 1, 0, -1, 0, 0, 0, 0, 1 };

        // One level turn at 30 deg/s sampled at 50 Hz, as 12-value records: mag, accel, rates, ypr (deg).
        static IEnumerable<double[]> Turn(double degrees, bool onBoard)
        {
            // Steps of 0.6 degrees match 30 deg/s sampled at 50 Hz, so Turn(360) gives 600
            // samples, with yaw running from 0 to 359.4. The true field is a circle of radius 0.5.
            for (double yaw = 0; yaw < degrees; yaw += 0.6)
            {
                double r = yaw * Math.PI / 180, bx = 0.5 * Math.Cos(r), by = -0.5 * Math.Sin(r);
                // These two lines apply the inverse of Soft, which is symmetric with determinant
                // 1.2 * 1.0225/1.2 - 0.15 * 0.15 = 1, then add Offset. For yaw 0 this gives mx =
                // 0.8521 * 0.5 + 0.3 = 0.726 and my = -0.15 * 0.5 - 0.2 = -0.275.
                double mx = Soft[1, 1] * bx - Soft[0, 1] * by + Offset[0];
                double my = Soft[0, 0] * by - Soft[1, 0] * bx + Offset[1];
                // Each record is magnetic field (z fixed at 0.8), acceleration (0, 0, -9.81),
                // rates (z at pi/6 rad/s, which is 30 deg/s), then yaw, pitch and roll. In board
                // axes, x is the unit's y, y is minus the unit's x, and yaw is 90 degrees further
                // on.
                yield return onBoard
                    ? new[] { my, -mx, 0.8, 0, 0, -9.81, 0, 0, Math.PI / 6, yaw + 90, 0, 0 }
                    : new[] { mx, my, 0.8, 0, 0, -9.81, 0, 0, Math.PI / 6, yaw, 0, 0 };
            }
        }

        [Fact]
        public void RoutineRecoversHardAndSoftIronFromOneTurn()
        {
            var routine = new CalibrationRoutine(47.4, 8.5, Mounting);
            foreach (var meas in Turn(360, true))
            {
                routine.AddMeasurement(meas, 50);
            }

            Assert.Equal(67, routine.GoodPointCount);   // one each 9 samples: 5.4 degrees, the first step past 5
            for (int i = 0; i < 3; i++)
            {
                // The records are in board axes, yet the expected values are Soft and Offset in
                // unit axes, so this also checks that the Mounting rotation is undone. The
                // tolerance is 6 decimal places.
                Assert.Equal(Offset[i], routine.CalibrationVector[i], 6);
                for (int j = 0; j < 3; j++)
                {
                    Assert.Equal(Soft[i, j], routine.CalibrationMatrix[i, j], 6);
                }
            }
            Assert.True(routine.NormalizedVariance < 1e-9);
        }

        [Fact]
        public void QualityRatesRawEllipseWorseThanCorrectedCircle()
        {
            // Flattens the records into one list of 12-value records placed back to back. The
            // identity matrix with a zero vector rates the uncorrected ellipse.
            var records = Turn(360, false).SelectMany(m => m).ToList();
            var raw = new CalibrationQuality(records, new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }, new double[3]);
            var corrected = new CalibrationQuality(records, Soft, Offset);

            Assert.True(raw.NormalizedVariance > 0.01);
            // The exact Soft and Offset turn the ellipse back into the radius-0.5 circle, so the
            // variance is near zero.
            Assert.True(corrected.NormalizedVariance < 1e-12);
            Assert.True(raw.CalibrationQualityMax - raw.CalibrationQualityMin > 0.1);
        }
    
        [Fact]
        public void ServiceManagerCalibratesTheUnitThroughTheSixCommands()
        {
            using (var unit = new ImuUnit(DeviceConstants.ConnectionMethod.USB))
            {
                var states = new List<CalibrationStates>();
                // The serial is taken from unit.json and the metadata store sits inside the
                // temporary folder. The states list is locked in both the handler and the check
                // because the handler runs outside the test thread.
                var manager = new WinObdeNoConnectionManager((string)unit.Json["serial"], new MetaDataStore(Path.Combine(unit.Folder, "meta")), null);
                manager.CalibrationStateChange += (sender, e) => { lock (states) states.Add(e.State); };
                Func<CalibrationStates, bool> seen = state => { lock (states) return states.Contains(state); };
                manager.SetConnection(unit.Connection);
                manager.QueueCalibrationCommand(CalibrationCommands.CHECK_PRECONDITIONS);
                manager.QueueCalibrationCommand(CalibrationCommands.GET_GPS);
                manager.QueueCalibrationCommand(CalibrationCommands.GET_POINTS);
                // 90 deg/s at 50 Hz: a good point (one state each) every 5.4 degrees, one turn in 67.
                BaseStation.Until(() => states.Count >= 76);
                manager.QueueCalibrationCommand(CalibrationCommands.FINISH_COLLECTION);
                BaseStation.Until(() => seen(CalibrationStates.WAITING_FOR_SAVE_CONFIRMATION));
                manager.QueueCalibrationCommand(CalibrationCommands.APPLY_CALIBRATION);
                manager.QueueCalibrationCommand(CalibrationCommands.DONE);
                BaseStation.Until(() => seen(CalibrationStates.IDLE));
                manager.Disconnect();

                // Collapses runs of the same state, so the many COLLECTING_POINTS reports count
                // once, then checks the order of the distinct states.
                Assert.Equal(new[] { CalibrationStates.READY_FOR_FIX, CalibrationStates.GETTING_GPS_FIX, CalibrationStates.READY_FOR_CALIBRATION,
                    CalibrationStates.COLLECTING_POINTS, CalibrationStates.WAITING_FOR_SAVE_CONFIRMATION, CalibrationStates.SUCCESS, CalibrationStates.IDLE },
                    states.Where((s, i) => i == 0 || states[i - 1] != s).ToArray());
                // The unit keeps matrix and vector: matrix * (reading - vector) undoes its soft iron and hard iron.
                var held = JObject.Parse(File.ReadAllText(Path.Combine(unit.Folder, "imu_calibration.json")));
                var soft = unit.Json["imu"]["soft_iron"];
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal((double)unit.Json["imu"]["hard_iron"][i], (double)held["vector"][i], 3);
                    for (int j = 0; j < 3; j++)
                        Assert.Equal(i == j ? 1 : 0, Enumerable.Range(0, 3).Sum(k => (double)held["matrix"][i][k] * (double)soft[k][j]), 3);
                }
            }
        }

        [Fact]
        public void PreconditionsNeedLinePower()
        {
            // Sets power_state to 2 in unit.json before the script starts. The assertions come
            // straight after ProcessCommand, so the state callback must have run by the time it
            // returns.
            using (var unit = new ImuUnit(DeviceConstants.ConnectionMethod.USB, json => json["power_state"] = 2))
            {
                CalibrationStates state = CalibrationStates.IDLE;
                string text = null;
                var manager = new CalibrationManager(unit.Connection, (s, m) => { state = s; text = m; }, data => { });
                manager.ProcessCommand(CalibrationCommands.CHECK_PRECONDITIONS);
                Assert.Equal(CalibrationStates.ERROR, state);
                Assert.Contains("Line Power", text);
            }
        }
    }
}
