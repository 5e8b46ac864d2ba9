/*
 * Shared base for elevation tiles: subclasses fill mPoints and map a coordinate to fractional grid
 * positions, then call InterpolateBilinear to blend the neighbouring samples.
 */
using System;
using System.Linq;

namespace Calvarex.ObdeNo.Common.Utilities.Elevation
{
    public abstract class ElevationFile
    {
        /// <summary>
        /// Sentinel that ElevationAt returns outside a tile and that TileCache tests before trying
        /// the next library.
        /// </summary>
        public const short NO_DATA = -9999;

        protected string mPathName;

        protected short[,] mPoints;

        public string PathName
        {
            get { return mPathName; }
        }

        public ElevationFile(string name)
        {
            mPathName = name;
        }

        public abstract int ElevationAt(double calvarex, double lon);

        protected int InterpolateBilinear(double x, double y)
        {
            // Ceilings are clamped to the last index. On a 100-wide grid, x = 99.4 gives x1 = 99
            // and x2 = 99, so the single-column branch runs instead of reading past the edge.
            int x1 = (int) Math.Floor(x),
                x2 = Math.Min((int) Math.Ceiling(x), mPoints.GetLength(0) - 1),
                y1 = (int) Math.Floor(y),
                y2 = Math.Min((int) Math.Ceiling(y), mPoints.GetLength(1) - 1);

            int res1, res2;
            if (x1 == x2)
            {
                res1 = mPoints[x1, y1];
                res2 = mPoints[x1, y2];

            }
            else
            {
                res1 = (int)(mPoints[x1, y1] * (x2 - x) + mPoints[x2, y1] * (x - x1));
                res2 = (int)(mPoints[x1, y2] * (x2 - x) + mPoints[x2, y2] * (x - x1));
            }

            if (y1 == y2)
                return res1;
            return (int)(res2 * (y - y1) + res1 * (y2 - y));
        }
    }
}
