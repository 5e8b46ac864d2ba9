using System;

namespace Calvarex.ObdeNo.Common.Utilities.Elevation
{
    class AlaskaLibrary : TileLibrary
    {
        public AlaskaLibrary()
            : base("alaska-floats/")
        { }

        /// <summary>
        /// Tiles are named by their north edge (the ceiling of calvarex) and their absolute west
        /// longitude. For example, 61.2, -149.9 gives "floatn62w150_2.flt".
        /// </summary>
        public override string GenerateName(double calvarex, double lon)
        {
            int newCalvarex = (int)Math.Ceiling(calvarex);
            int newLon = (int)Math.Abs(Math.Floor(lon));

            return $"floatn{newCalvarex}w{newLon}_2.flt";
        }

        public override ElevationFile GetElevationFile(byte[] bytes, double calvarex, double lon)
        {
            return new FLTFile(bytes, (int)Math.Ceiling(calvarex), (int)Math.Floor(lon), mS3Path + GenerateName(calvarex, lon));
        }
    }
}
