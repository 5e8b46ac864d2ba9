/*
 * Describes one raw log file by its UTC range, name and path, and derives further names from that
 * path. These are a CRC field taken from the base name, the extension with any gz suffix removed,
 * the file name without compression, and the path of the matching .teb elevation file. Only the
 * four JSON-tagged fields are serialized. The derived properties are computed again on each read.
 */
using System;
using System.Text.RegularExpressions;
using System.IO.Compression;
using Calvarex.ObdeNo.Common.REST;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Utilities;
using System.Linq;
using Newtonsoft.Json;
using Amazon.S3.Transfer;
using Amazon.S3.Model;
using Amazon;
using Calvarex.ObdeNo.Common.Loading;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Reporting;

namespace Calvarex.ObdeNo.Common.Utilities.LibraryManagement
{
    public class ObdeNoFileInfoEntry
    {
        /// <summary>
        /// The start begins at long.MaxValue, so an unset start is later than any real timestamp.
        /// </summary>
        [JsonProperty("start_utc")]
        public long StartUTC = long.MaxValue;

        [JsonProperty("end_utc")]
        public long EndUTC;

        [JsonIgnoreAttribute]
        public string CRC
        {
            get
            {
                string basename = FilePath;
                // Both backslash and slash count as separators, so paths in either style yield the
                // same base name.
                if (FilePath.LastIndexOfAny(new Char[] { '\\', '/' }) != -1 )
                {
                    basename = FilePath.Substring(FilePath.LastIndexOfAny(new Char[]{'\\', '/'}) + 1);
                }
                // The unanchored pattern takes the first run of hex digits, a dot, a second run
                // and another dot. Group 1 is the second run, so "12AB34CD.9F00.L00" gives "9F00";
                // a name with no match gives null.
                var rgx = new Regex(@"[0-9a-fA-F]+\.([0-9a-fA-F]+)\.");
                var matches = rgx.Match(basename);
                if (!matches.Success) return null;

                return matches.Groups[1].Value; 

            }
        }
        [JsonProperty("filename")]
        public string Filename;

        [JsonProperty("filepath")]
        public string FilePath;

        [JsonIgnoreAttribute]
        public string ObdeNoExtension
        {
            get
            {
                // chop off the .gz
                string filenameNoGz = FilePath;
                // Three characters are cut on the assumption that a dot precedes "gz", and the
                // check is case-sensitive. For example, "logs/12AB34CD.9F00.L00.gz" becomes
                // ".../12AB34CD.9F00.L00" and yields "L00". A path with no dot comes back whole.
                if(filenameNoGz.EndsWith("gz"))
                {
                    filenameNoGz = filenameNoGz.Substring(0, filenameNoGz.Length - 3);
                }

                return filenameNoGz.Substring(filenameNoGz.LastIndexOf('.') + 1);
            }
        }

        [JsonIgnoreAttribute]
        public string FullFilenameNoGzip
        {
            get
            {
                string baseName = FilePath;
                if (FilePath.LastIndexOfAny(new Char[] { '\\', '/' }) != -1)
                {
                    baseName = FilePath.Substring(FilePath.LastIndexOfAny(new Char[] { '\\', '/' }) + 1);
                }

                if (baseName.ToLower().EndsWith(".raw"))
                {
                    // remove RAW from the end
                    return baseName.Substring(0, baseName.LastIndexOf('.')) + "." + ObdeNoExtension;
                }

                // The name is rebuilt from the first eight characters, the CRC and the extension,
                // so the base name must have at least eight characters. For example,
                // "12AB34CD.9F00.L00.gz" gives "12AB34CD.9F00.L00".
                return baseName.Substring(0,8) + "." + CRC + "." + ObdeNoExtension;
            }
        }

        [JsonIgnoreAttribute]
        public string ElevationPath
        {
            get
            {
                int path_idx = FilePath.LastIndexOfAny(new Char[] { '\\', '/' });
                // A separator at index 0 leaves no directory part, and any directory found is
                // rejoined with a forward slash.
                var sourcePath = path_idx > 0 ? FilePath.Substring( 0, path_idx) + "/" : "";
                var _elevationName = FullFilenameNoGzip;
                // For example, "12AB34CD.9F00.L00" drops ".L00" and becomes "12AB34CD.9F00.teb" in
                // the same directory.
                if (_elevationName.EndsWith("L00"))
                {
                    // Remove the L00 suffix and its separator
                    _elevationName = _elevationName.Substring(0, _elevationName.Length - 4);
                }
                // Add on the extension
                _elevationName += ".teb";

                return sourcePath + _elevationName;
            }
        }
    }
}
