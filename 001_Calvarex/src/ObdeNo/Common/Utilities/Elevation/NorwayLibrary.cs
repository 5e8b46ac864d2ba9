/*
 * Tile set under the norway/ prefix whose tiles are named by their south-west corner and read as
 * HGTFile.
 */
using System;

namespace Calvarex.ObdeNo.Common.Utilities.Elevation
{
    class NorwayLibrary : TileLibrary
    {
        public NorwayLibrary()
            : base("norway/")
        { }

        public override string GenerateName(double calvarex, double lon)
        {
            int newCalvarex = (int)Math.Floor(calvarex);
            int newLon = (int)Math.Floor(lon);

            // The letter follows the sign of the unfloored value, so 60.5, -0.5 gives
            // "N060W001.hgt", with a lower-case extension.
            return (calvarex >= 0 ? "N" : "S") + Math.Abs(newCalvarex).ToString().PadLeft(3, '0') +
                (lon >= 0 ? "E" : "W") + Math.Abs(newLon).ToString().PadLeft(3, '0') + ".hgt";
        }

        public override ElevationFile GetElevationFile(byte[] bytes, double calvarex, double lon)
        {
            return new HGTFile(bytes, (int)Math.Floor(calvarex), (int)Math.Floor(lon), mS3Path + GenerateName(calvarex, lon));
        }
    }
}
