using Calvarex.Common.DeviceAPI;
using System.Collections.Generic;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Helper class to read a list of EEPROM entries.
    /// This goes a step above Conversation class because it also take care of the formatting of the fields in the entries.
    /// </summary>
    public class ReadConfigOperation : Operation
    {
        private List<int> addresses;
        private List<int> fieldSizes;
        private List<EepromEntry> entryList;

        private DeviceConstants.EEPROM source;

        private List<EepromEntry> entriesRead;
        private bool validate;
        private bool validated;

        public List<EepromEntry> EntriesRead
        {
            get { return this.entriesRead; }
        }

        public bool Validated
        {
            get { return this.validated; }
        }

        /// <summary>
        /// The address and length lists follow entryList order, and the results are matched back by
        /// index.
        /// </summary>
        public ReadConfigOperation(DeviceConstants.EEPROM source, List<EepromEntry> entryList, DeviceAPI.Operation.OperationCompletedCallback callback) : base(callback)
        {
            this.entryList = entryList;
            this.source = source;

            addresses = new List<int>();
            fieldSizes = new List<int>();

            foreach(EepromEntry entry in entryList)
            {
                this.addresses.Add(entry.Address);
                this.fieldSizes.Add((int)entry.Length);
            }
        }

        public ReadConfigOperation(DeviceConstants.EEPROM source, List<EepromEntry> entryList) : this(source, entryList, null)
        {
        }

        protected override bool RunOperation()
        {
            EEPROMReadConversation rc = new EEPROMReadConversation(this.source, this.addresses, this.fieldSizes);
            // The run result is ignored, and only ResponseStatus decides failure.
            rc.Run(this.connection);

            if (!rc.ResponseStatus)
            {
                return false;
            }

            this.entriesRead = new List<EepromEntry>();

            // Any hardware string containing "S100" maps to model V1, and everything else maps to
            // V2.
            EepromEntry.Model hardwareModel = this.connectionManager.Hardware.Contains("S100") ? EepromEntry.Model.S100V1 : EepromEntry.Model.S100V2;

            for(int i = 0; i < rc.DataRead.Count; i++)
            { 
                byte[] data = rc.DataRead[i];

                // Only two-byte fields below address 1024 have their byte order reversed. The
                // reversal changes the returned array in place.
                if(addresses[i] < 1024 && data.Length == 2) // API version fields don't match docs, so this needs to happen
                {
                    // These values are stored on the EEPROM in Big Endian format, so we need to 
                    // reverse them because they are being read in Little Endian format.
                    System.Array.Reverse(data);
                }

                this.entriesRead.Add(EepromEntry.CreateEntry(this.addresses[i], hardwareModel, data));
            }

            return true;
        }
    }
}
