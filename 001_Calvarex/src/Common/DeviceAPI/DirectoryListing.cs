/*
 * Plain data holder for one directory entry: name, path, size and date-time parts in public
 * fields.
 */
namespace Calvarex.Common.DeviceAPI
{
    public class DirectoryListing
    {
        public string filename;
        public string fullpath;
        public int size, year, month, day, hour, minute, second;
    }
}
