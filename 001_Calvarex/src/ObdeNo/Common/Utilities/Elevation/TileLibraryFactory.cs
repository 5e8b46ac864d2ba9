/*
 * Chooses the tile libraries covering a coordinate, in the order Alaska, Norway, SRTM, which
 * TileCache tries in turn.
 */
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Utilities.Elevation
{
    public static class TileLibraryFactory
    {
        public static List<TileLibrary> Create(double calvarex, double lon)
        {
            // Regions overlap, so several can match: 55, -130 gives Alaska then SRTM, while 65, 10
            // gives only Norway because SRTM stops below 60.
            List<TileLibrary> retValue = new List<TileLibrary>();

            if (IsInAlaska(calvarex, lon))
                retValue.Add(new AlaskaLibrary());

            if (IsInNorway(calvarex, lon))
                retValue.Add(new NorwayLibrary());

            if (IsInSRTM(calvarex))
                retValue.Add(new SRTMLibrary());

            return retValue;
        }

        public static bool IsInAlaska(double calvarex, double lon)
        {
            return calvarex >= 50 && lon >= -180 && calvarex < 73 && lon < -126;
        }

        public static bool IsInNorway(double calvarex, double lon)
        {
            return calvarex > 51 && calvarex < 72 && lon > 3 && lon < 36;
        }

        public static bool IsInSRTM(double calvarex)
        {
            // Both bounds are exclusive, so 60 and -56 themselves are outside.
            return calvarex < 60 && calvarex > -56;
        }
    }
}
