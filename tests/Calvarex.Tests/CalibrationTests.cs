using System;
using System.Collections.Generic;
using System.Linq;
using ObdeNo.IMUCalibration;
using Xunit;

namespace Calvarex.Tests
{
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
            for (double yaw = 0; yaw < degrees; yaw += 0.6)
            {
                double r = yaw * Math.PI / 180, bx = 0.5 * Math.Cos(r), by = -0.5 * Math.Sin(r);
                double mx = Soft[1, 1] * bx - Soft[0, 1] * by + Offset[0];
                double my = Soft[0, 0] * by - Soft[1, 0] * bx + Offset[1];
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
            var records = Turn(360, false).SelectMany(m => m).ToList();
            var raw = new CalibrationQuality(records, new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }, new double[3]);
            var corrected = new CalibrationQuality(records, Soft, Offset);

            Assert.True(raw.NormalizedVariance > 0.01);
            Assert.True(corrected.NormalizedVariance < 1e-12);
            Assert.True(raw.CalibrationQualityMax - raw.CalibrationQualityMin > 0.1);
        }
    }
}
