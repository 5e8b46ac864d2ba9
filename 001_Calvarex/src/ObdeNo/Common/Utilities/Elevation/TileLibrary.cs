/*
 * Base for tile sets: each supplies a key prefix, names the tile covering a coordinate and wraps
 * fetched bytes in the matching ElevationFile.
 */
namespace Calvarex.ObdeNo.Common.Utilities.Elevation
{
    public abstract class TileLibrary
    {

        protected string mS3Path;

        public abstract string GenerateName(double calvarex, double lon);

        public abstract ElevationFile GetElevationFile(byte[] bytes, double calvarex, double lon);

        public string S3Path
        {
            get { return mS3Path; }
        }

        protected TileLibrary(string s3path)
        {
            mS3Path = s3path;
        }
    }
}
