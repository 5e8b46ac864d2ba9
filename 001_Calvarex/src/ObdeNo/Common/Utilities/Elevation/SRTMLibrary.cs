/*
 * Tile set under the srtm/ prefix, named by the south-west corner with an upper-case .HGT
 * extension and read as HGTFile.
 */
using System;

namespace Calvarex.ObdeNo.Common.Utilities.Elevation
{
    class SRTMLibrary : TileLibrary
    {
        public SRTMLibrary()
            : base("srtm/")
        { }

        public override string GenerateName(double calvarex, double lon)
        {
            var newCalvarex = (int)Math.Floor(calvarex);
            var newLon = (int)Math.Floor(lon);

            // For example, -33.9, 18.4 floors to -34, 18 and gives "S034E018.HGT".
            return (calvarex >= 0 ? "N" : "S") + Math.Abs(newCalvarex).ToString().PadLeft(3, '0') +
                (lon >= 0 ? "E" : "W") + Math.Abs(newLon).ToString().PadLeft(3, '0') + ".HGT";
        }

        public override ElevationFile GetElevationFile(byte[] bytes, double calvarex, double lon)
        {
            // The floored values are the tile's south and west edges, which HGTFile uses for its
            // bounds.
            return new HGTFile(bytes, (int)Math.Floor(calvarex), (int)Math.Floor(lon), mS3Path + GenerateName(calvarex, lon));
        }
    }
}
