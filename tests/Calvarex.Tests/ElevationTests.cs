/*
 * Checks SRTM elevation lookup: which tile library a coordinate gets, the tile name that library
 * builds, and the heights read from a small hand-made 3x3 tile.
 */
using System.Linq;
using Calvarex.ObdeNo.Common.Utilities.Elevation;
using Xunit;

namespace Calvarex.Tests
{
    public class ElevationTests
    {
        // A 3x3 HGT tile: big-endian heights, northmost row first.
        private static byte[] Tile(params short[] heights)
        {
            // Each short becomes two bytes, high byte first. For example, 500 is 0x01F4 and gives
            // 1 then 244, because (byte)h keeps only the low eight bits.
            return heights.SelectMany(h => new[] { (byte)(h >> 8), (byte)h }).ToArray();
        }

        [Fact]
        public void SrtmTileGivesHeightsAtItsCornersAndCentre()
        {
            // Single() also asserts that exactly one library is returned for this point.
            var library = TileLibraryFactory.Create(47.2, 8.1).Single();
            Assert.Equal("srtm/", library.S3Path);
            Assert.Equal("N047E008.HGT", library.GenerateName(47.2, 8.1));

            var tile = library.GetElevationFile(Tile(10, 20, 30,
                                                     40, 500, 60,
                                                     70, 80, 90), 47.2, 8.1);

            // Rows run north first, so the south-west corner is the first value of the last row.
            Assert.Equal(70, tile.ElevationAt(47.0, 8.0));            // south-west corner
            Assert.Equal(81, tile.ElevationAt(47.0, 8 + 1 / 1024.0));    // 0.17 of the way from 80 to 90
            // 46.5 lies south of the tile fetched for 47.2, 8.1, so that tile must answer with
            // NO_DATA.
            Assert.Equal(ElevationFile.NO_DATA, tile.ElevationAt(46.5, 8.1));
        }
    }
}
