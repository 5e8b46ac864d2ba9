namespace Calvarex.Common.DeviceAPI
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// A list of phonebook entries and its CSV file: a header line "Slot,Name,Number", then one
    /// line per entry. Slots run from 0 to DeviceConstants.PHONEBOOK_SIZE - 1.
    /// </summary>
    public class Phonebook
    {
        private const string HEADER = "Slot,Name,Number";

        public Phonebook(List<PhonebookEntry> entries)
        {
            EntryList = entries;
        }

        public List<PhonebookEntry> EntryList { get; private set; }

        public void WriteToCSV(string path)
        {
            File.WriteAllLines(path, new[] { HEADER }.Concat(EntryList.Select(e => e.Index + "," + e.Name + "," + e.PhoneNumber)));
        }

        /// <summary>
        /// Throws FormatException for a line that is not three fields with a valid slot number.
        /// </summary>
        public static Phonebook ReadFromCSV(string path)
        {
            List<PhonebookEntry> entries = new List<PhonebookEntry>();
            foreach (string line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && l.Trim() != HEADER))
            {
                string[] fields = line.Split(',');
                int slot;
                if (fields.Length != 3 || !int.TryParse(fields[0].Trim(), out slot) || slot < 0 || slot >= DeviceConstants.PHONEBOOK_SIZE)
                {
                    throw new FormatException("Bad phonebook line: " + line);
                }
                entries.Add(new PhonebookEntry(slot, fields[1].Trim(), fields[2].Trim(), false));
            }
            return new Phonebook(entries);
        }
    }
}
