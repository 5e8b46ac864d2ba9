/*
 * Static helpers that clamp physical readings and scale them to integer ARINC 717 field values,
 * plus two decoders that invert the altitude and gyro scaling. Each method stands alone and keeps
 * no state.
 */
using System;
using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common.Output
{
    public static class Arinc717EUC
    {
        private const double ACCEL_SCALE = 0.0015; //0.002 is the spec, but this matches reality better
        private const float VERTICAL_ACCEL_OFFSET = +3.375f;
        private const double VERTICAL_ACCEL_SCALE = 0.0023;
        private const float GYRO_OFFSET = 180.0f;
        private const double GYRO_SCALE = 0.08789;

        public static ushort EncodeAirspeed(int knots)
        {
            if (knots < 0) { knots = 0; }
            if (knots > 1000) { knots = 1000; }
            return (ushort)knots; //In KTS
        }

        public static short EncodeAccelXY(double accel)
        {
            if (accel < -3.0) { accel = -3.0; }
            if (accel > 3.0) { accel = 3.0; }
            // 1.0 becomes 1.0 / 0.0015 = 666.7, rounded to 667; clamping to ±3 keeps the result
            // within ±2000.
            return (short)Math.Round(accel / ACCEL_SCALE);
        }

        public static short EncodeAccelZ(double accel)
        {
            // The sign is flipped and the offset added before scaling, with no clamping: 1.0 gives
            // (-1 + 3.375) / 0.0023 = 1032.6, encoded as 1033.
            return (short)Math.Round(((accel * -1) + VERTICAL_ACCEL_OFFSET) / VERTICAL_ACCEL_SCALE);
        }

        public static ushort EncodeStaticAltitude(short filtered)
        {
            int feet = (int)Math.Round(StaticPressure.StaticAltitude(filtered), 0);
            if (feet < -2000) { feet = -2000; }
            if (feet > 38960) { feet = 38960; }
            // Feet are shifted up by 2000 and counted in 10-foot steps: 1000 ft gives 300, and the
            // clamp range maps to 0 through 4096.
            return (ushort)((feet + 2000) / 10);
        }

        public static ushort EncodeAltitude(int meters)
        {
            double feet = meters * 3.2808399;
            if (feet < -2000) { feet = -2000; }
            if (feet > 38960) { feet = 38960; }
            // The value is rounded to two decimals, then the cast drops the fraction: 100 m is
            // 328.08 ft, which gives 232.81, stored as 232; DecodeAltitude turns 232 back into 98
            // m.
            return (ushort)Math.Round((feet + 2000) / 10, 2);
        }

        public static int DecodeAltitude(ushort scaled)
        {
            return (int)Math.Round((scaled * 10 - 2000) / 3.2808399);
        }

        public static ushort EncodeGyro(double gyro)
        {
            double degrees = Magnetometer.degreesSec(gyro) + GYRO_OFFSET;
            if (degrees < 0) { degrees = 0; }
            if (degrees > 360) { degrees = 360; }
            // The offset moves the rate range up by 180: 0 degrees per second becomes 180 /
            // 0.08789, encoded as 2048.
            return (ushort)Math.Round(degrees / GYRO_SCALE, 0);
        }

        public static double DecodeGyro(ushort scaled)
        {
            return Magnetometer.radians(scaled * GYRO_SCALE - GYRO_OFFSET);
        }

        public static ushort EncodeHdop(float hdop)
        {
            ushort encodedHdop = (ushort)Math.Round(hdop * 100.0f, 0);
            if (encodedHdop < 0) { encodedHdop = 0; }
            if (encodedHdop > 1000) { encodedHdop = 1000; }
            return encodedHdop;
        }

        public static ushort EncodeHeading(int head)
        {
            if (head < 0) { return 0; }
            if (head > 360) { return 360; }
            return (ushort)head;
        }

        internal static short EncodePitch(float pitch)
        {
            short encodedPitch = (short)Math.Round(pitch, 0);
            if (encodedPitch < -180) { encodedPitch = 180; }
            if (encodedPitch > 180) { encodedPitch = 180; }
            return encodedPitch;
        }
    }

}
