using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// An Intel-HEX firmware file for the SkyNode bootloader. The constructor reads and checks it:
    /// InvalidDataException "Invalid file type" (not .hex), "Bad file contents" (a line that is not
    /// a record of the length it states, or no end record) or "Bad checksum"; FormatException for
    /// characters that are not hex digits; IOException and ArgumentException from reading the file.
    /// </summary>
    public class FirmwareFileHandler
    {
        public FirmwareFileHandler(string path)
        {
            Path = path;
            string[] lines = File.ReadAllLines(path);
            if (!string.Equals(System.IO.Path.GetExtension(path), ".hex", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Invalid file type");
            }

            Records = lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            foreach (string record in Records)
            {
                if (record[0] != ':' || record.Length < 11 || record.Length % 2 == 0 ||
                    Convert.ToByte(record.Substring(1, 2), 16) * 2 + 11 != record.Length)
                {
                    throw new InvalidDataException("Bad file contents");
                }
            }
            if (Records.Count == 0 || Records.Last().Substring(7, 2) != "01")
            {
                throw new InvalidDataException("Bad file contents");
            }
            if (Records.Any(r => CalcHexChecksum(r) != Convert.ToByte(r.Substring(r.Length - 2), 16)))
            {
                throw new InvalidDataException("Bad checksum");
            }
        }

        public string Path { get; private set; }

        /// <summary>
        /// The records of the file, in order, each starting with ':'.
        /// </summary>
        public List<string> Records { get; private set; }

        /// <summary>
        /// The checksum a record should end with: the two's complement of the sum of its bytes,
        /// leaving out the start character, the record's own checksum byte and any line ending.
        /// </summary>
        public static byte CalcHexChecksum(string hexRecord)
        {
            string hex = hexRecord.TrimStart(':', ';').TrimEnd('\r', '\n', ' ');
            int sum = 0;
            for (int i = 0; i + 2 < hex.Length; i += 2)
            {
                sum += Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return (byte)(-sum);
        }
    }
}
