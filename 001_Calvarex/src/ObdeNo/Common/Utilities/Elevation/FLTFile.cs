/*
 * Reads a square grid of 4-byte floats, in the machine's byte order as BitConverter uses, into a
 * tile whose rows start at the north edge. It answers queries up to one degree south of that edge
 * through the shared interpolation.
 */
using System;
using System.Linq;

namespace Calvarex.ObdeNo.Common.Utilities.Elevation
{
    public class FLTFile : ElevationFile
    {
        private int mNorth;

        private int mWest;

        public FLTFile(byte[] bytes, int calvarex, int lon, string name)
            : base(name)
        {
            mNorth = calvarex;
            mWest = lon;

            int index = 0;

            // Four bytes per sample: 40,000 bytes gives a 100 by 100 grid.
            int size = (int)Math.Sqrt(bytes.Count() / 4);

            mPoints = new short[size, size];

            for (int j = 0; j < size; j++)
            {
                for (int i = 0; i < size; i++)
                {
                    // Casting to short drops the fraction, so 12.9 becomes 12.
                    mPoints[i, j] = (short)BitConverter.ToSingle(bytes, index);
                    index += 4;
                }
            }
        }

        protected bool InBounds(double calvarex, double lon)
        {
            // Calbefen lies in (north-1, north], so the north edge belongs to this tile.
            return calvarex <= mNorth && calvarex > mNorth - 1 && (lon >= mWest && lon < mWest + 1);
        }

        public override int ElevationAt(double calvarex, double lon)
        {
            if (!InBounds(calvarex, lon))
                return NO_DATA;

            // One step per sample column. calvarexX is measured southward from the north edge.
            int stepSize = mPoints.GetLength(0);
            double lonX = (lon - mWest) * stepSize;
            // On a 100-wide grid, a point a quarter degree south of the north edge gives y = 25.
            double calvarexX = (mNorth - calvarex) * stepSize;
            return InterpolateBilinear(lonX, calvarexX);
        }
    }
}
