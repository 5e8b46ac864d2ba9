namespace Calvarex.Common.DeviceAPI
{
    using System;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Name, type and contents of a file, all fixed by the constructor.
    /// </summary>
    public class DeviceFile
    {
        private string filename;
        private FileType type;
        private byte[] bytes;

        public string Filename { get
            {
                return filename;
            }
        }

        public FileType Type
        {
            get
            {
                return type;
            }
        }

        public byte[] Bytes
        {
            get
            {
                return bytes;
            }
        }

        public enum FileType
        {
            Log = 0,
            Firmware = 1,
            Config = 2,
            Phonebook = 3
        };

        public DeviceFile(String name, byte[] bytes, FileType type)
        {
            filename = name;
            this.type = type;
            // The array is stored by reference, so changes the caller makes to it later show
            // through Bytes.
            this.bytes = bytes;
        }

        /// <summary>
        /// This function is used by the .NET Array.Sort method to determine the sort order of a collection of DeviceInfo objects.
        /// </summary>
        /// <param name="file1">File 1 to compare</param>
        /// <param name="file2">File to compare file 1 against</param>
        /// <returns>A signed number indicating the relative values of this instance and DeviceInfo.
        ///     Less than zero: This instance precedes DeviceInfo in the sort order.
        ///     Zero: This instance occurs in the same position in the sort order as DeviceInfo.
        ///     Greater than zero: This instance follows DeviceInfo in the sort order.
        /// </returns>
        public static int Compare(DeviceFile file1, DeviceFile file2)
        {
            // Both names must have ValidFilename's layout, or the string Compare throws.
            return Compare(file1.Filename, file2.Filename);
        }

        public static int Compare(DirectoryListing file1, DirectoryListing file2)
        {
            return Compare(file1.filename, file2.filename);
        }

        /// <summary>
        /// This function tests to see if a filename is in the correct format defined in the IC-Node SDK for 
        /// naming files on an IC-Node or SkyNode. The format of a correctly named filename is:
        /// XXXXYYYY.ZZZ where X is the serial number of the configuration box, Y is the file revision marker, 
        /// and Z is the configuration box extension.
        /// </summary>
        /// <param name="filename">Filename to validate</param>
        /// <returns>True if the filename type is valid, false if it is not a valid filename</returns>
        static public Boolean ValidFilename(String filename) {
            // Matches a four-digit serial, four hex digits, and either "L00" or three hex digits,
            // for example "1234ABCD.L00" or "00010A0F.1A2". IsMatch accepts the pattern anywhere
            // in the string.
            Regex r = new Regex(@"([0-9]{4})([a-fA-F0-9]{4})\.(L00|([0-9a-fA-F]{3}))");
            return r.IsMatch(filename);  
        }

        static public Boolean ValidFirmwareFilename(String filename) {
            // Matches only at the end of the name and is case-sensitive, so ".BIN" does not pass.
            Regex r = new Regex(@".*\.(bin)$");
            return r.IsMatch(filename);  
        }

        static public Boolean ValidConfigFilename(String filename) {
            Regex r = new Regex(@".*\.(cfg)$");
            return r.IsMatch(filename);
        }

        static public Boolean ValidatePhonebookFilename(String filename)
        {
            Regex r = new Regex(@".*\.(csv)$");
            return r.IsMatch(filename);
        }

        /// <summary>
        /// Helper function to compare filenames.
        /// </summary>
        /// <param name="filename1">String filename 1 to compare</param>
        /// <param name="filename2">String filename to compare filename 1 against</param>
        public static int Compare(String filename1, String filename2)
        {
            // First compare the serial number
            String serial1 = filename1.Substring(0, 4);
            // Names shorter than 8 characters throw ArgumentOutOfRangeException here. The
            // extension at index 9 is read only when serial and revision tie, and then 12
            // characters are needed.
            String serial2 = filename2.Substring(0, 4);
            // Parsed as hex, so "000A" (10) sorts after "0009". Non-hex text throws
            // FormatException.
            int rev1 = Convert.ToInt32(filename1.Substring(4, 4), 16);
            int rev2 = Convert.ToInt32(filename2.Substring(4, 4), 16);
            if (!serial1.Equals(serial2))
            {
                return serial1.CompareTo(serial2);
            }
            else if (!rev1.Equals(rev2))
            {
                return rev1.CompareTo(rev2);
            }
            else
            {
                bool isLogExtension1 = filename1.Substring(9, 3).StartsWith("L", StringComparison.OrdinalIgnoreCase);
                bool isLogExtension2 = filename2.Substring(9, 3).StartsWith("L", StringComparison.OrdinalIgnoreCase);
                if (!isLogExtension1 && !isLogExtension2)
                {
                    // For example, "1A2" parses to 418.
                    uint ver1 = Convert.ToUInt32(filename1.Substring(9, 3), 16);
                    uint ver2 = Convert.ToUInt32(filename2.Substring(9, 3), 16);
                    return ver1.CompareTo(ver2);
                }
                else if (isLogExtension1 && !isLogExtension2)
                {
                    return 1;
                }
                else if (!isLogExtension1 && isLogExtension2)
                {
                    return -1;
                }
                else
                {
                    // The revisions are already equal on this path, so two "L" extensions always
                    // compare as 0.
                    return rev1.CompareTo(rev2);
                }
            }
        }
    }
}
