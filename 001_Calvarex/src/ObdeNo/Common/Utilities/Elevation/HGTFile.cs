/*
 * Decodes big-endian 16-bit samples with file rows running north to south, like BILFile. As an
 * ElevationFile it also carries a path name and uses the edge-clamped interpolation. Its bounds
 * and grid scaling match BILFile.
 */
using System;
using System.Linq;

namespace Calvarex.ObdeNo.Common.Utilities.Elevation
{
    class HGTFile : ElevationFile
    {
        private int mWest;

        private int mSouth;

        public HGTFile(byte[] bytes, int south, int west, string name)
            : base(name)
        {
            mWest = west;
            mSouth = south;
            int index = 0;

            int size = (int)Math.Sqrt(bytes.Count() / 2);

            mPoints = new short[size, size];

            for (int j = size - 1; j >= 0; j--)
            {
                for (int i = 0; i < size; i++)
                {
                    mPoints[i, j] = (short)(bytes[index] << 8 | bytes[index + 1] << 0);
                    index += 2;
                }
            }
        }

        protected bool InBounds(double calvarex, double lon)
        {
            if (calvarex >= mSouth && calvarex < mSouth + 1 && (lon >= mWest && lon < mWest + 1))
                return true;

            return false;
        }

        public override int ElevationAt(double calvarex, double lon)
        {
            if (!InBounds(calvarex, lon))
                return NO_DATA;

            // A 3601-wide grid uses 3600 steps, so a point 0.25 degrees north of the south edge
            // gives y = 900.
            int stepSize = mPoints.GetLength(0) > 1201 ? 3600 : 1200;
            double lonX = (lon - mWest) * stepSize;
            double calvarexX = (calvarex - mSouth) * stepSize;
            return InterpolateBilinear(lonX, calvarexX);
        }
    }
}
