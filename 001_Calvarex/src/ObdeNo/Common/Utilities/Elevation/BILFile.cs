/*
 * Loads a square grid of big-endian 16-bit elevation samples for a one-degree tile and answers
 * queries inside it by bilinear interpolation. Load decodes the bytes into mPoints[x, y], where x
 * counts east from the west edge and y counts north from the south edge. ElevationAt checks that
 * the query lies in the tile, scales it to grid units and passes it to InterpolateBilinear. It
 * does not derive from ElevationFile and keeps its own NO_DATA sentinel of the same value.
 */
using System;
using System.IO;
using System.Linq;

namespace Calvarex.ObdeNo.Common.Utilities.Elevation
{
    public class BILFile
    {
        public const short NO_DATA = -9999;

        private string mName;

        private short[,] mPoints;

        private int mWest;

        private int mSouth;

        private BILFile(int size, int west, int south)
        {
            mName = GenerateName(south, west);
            mPoints = new short[size, size];
            mWest = west;
            mSouth = south;
        }

        public string Name
        {
            get
            {
                return mName;
            }
        }

        /// <summary>
        /// Bounds are half-open: the south and west edges belong to this tile, the north and east
        /// edges do not.
        /// </summary>
        private bool InBounds(double calvarex, double lon)
        {
            if (calvarex >= mSouth && calvarex < mSouth + 1 && (lon >= mWest && lon < mWest + 1))
                return true;

            return false;
        }

        public int ElevationAt(double calvarex, double lon)
        {
            if (!InBounds(calvarex, lon))
                return NO_DATA;

            // Grids wider than 1201 samples use 3600 steps per degree, otherwise 1200. For
            // example, calvarex south+0.5 on a 1201 grid gives y = 600.
            int stepSize = mPoints.GetLength(0) > 1201 ? 3600 : 1200;
            double lonX = (lon - mWest)*stepSize;
            double calvarexX = (calvarex - mSouth)*stepSize;
            return InterpolateBilinear(lonX, calvarexX);
        }

        private int InterpolateBilinear(double x, double y)
        {
            // For x = 10.25 the columns are 10 and 11, weighted 0.75 and 0.25; when x is whole,
            // floor and ceiling match and a single column is read.
            int x1 = (int) Math.Floor(x),
                x2 = (int) Math.Ceiling(x),
                y1 = (int) Math.Floor(y),
                y2 = (int) Math.Ceiling(y);

            int res1, res2;
            if (x1 == x2)
            {
                res1 = mPoints[x1, y1];
                res2 = mPoints[x1, y2];
            }
            else
            {
                res1 = (int) (mPoints[x1, y1]*(x2 - x) + mPoints[x2, y1]*(x - x1));
                res2 = (int) (mPoints[x1, y2]*(x2 - x) + mPoints[x2, y2]*(x - x1));
            }

            // When y is whole the two rows coincide and res1 is returned as is.
            if (y1 == y2)
                return res1;
            return (int) (res2*(y - y1) + res1*(y2 - y));
        }

        /// <summary>
        /// For example, calvarex 45 and lon -122 give "N045W122.HGT".
        /// </summary>
        public static string GenerateName(int calvarex, int lon)
        {
            // The letter comes from the sign, with zero counted as N or E, and the magnitude is
            // zero-padded to three digits.
            return (calvarex >= 0 ? "N" : "S") + Math.Abs(calvarex).ToString().PadLeft(3, '0') +
                (lon >= 0 ? "E" : "W") + Math.Abs(lon).ToString().PadLeft(3, '0') + ".HGT";
        }

        public static BILFile Load(string path, int west, int south)
        {
            if (!File.Exists(path))
            {
                Logger.Warn("[ElevationService]: File doesn't exist: " + path);
                return null;
            }

            byte[] bytes = System.IO.File.ReadAllBytes(path);

            int index = 0;

            // Two bytes per sample in a square grid: 2,884,802 bytes gives a side of 1201.
            int size = (int)Math.Sqrt(bytes.Count() / 2);

            BILFile file = new BILFile(size, west, south);

            try
            {
                // The first row in the file fills the highest y, the north edge, so rows run north
                // to south in the file and south to north in mPoints.
                for (int j = size - 1; j >= 0; j--)
                {
                    for (int i = 0; i < size; i++)
                    {
                        file.mPoints[i, j] = (short)(bytes[index] << 8 | bytes[index + 1] << 0);
                        index += 2;
                    }
                }
            }
            catch (IOException)
            {
                Logger.Error("[ElevationService]: Invalid file: " + path);
                return null;
            }

            return file;
        }

        /// <summary>
        /// Decodes already-read bytes the same way as the path overload, with no existence check
        /// and no null result.
        /// </summary>
        public static BILFile Load(byte[] bytes, int west, int south)
        {
            int index = 0;

            int size = (int)Math.Sqrt(bytes.Count() / 2);

            BILFile file = new BILFile(size, west, south);

            for (int j = size - 1; j >= 0; j--)
            {
                for (int i = 0; i < size; i++)
                {
                    file.mPoints[i, j] = (short)(bytes[index] << 8 | bytes[index + 1] << 0);
                    index += 2;
                }
            }

            return file;
        }
    }
}
