using Calvarex.Common.DeviceAPI;
using System.Collections.Generic;
using System.Linq;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Reads EEPROM in batches under the per-request size limit and joins the results in request
    /// order.
    /// </summary>
    public class ReadEEPROMOperation : Operation
    {
        public DeviceConstants.EEPROM EEPROMSource { get; }
        public List<int> Addresses { get; private set; }
        public List<int> Lengths { get; private set; }
        public List<byte[]> DataRead { get; private set; }

        public ReadEEPROMOperation(DeviceConstants.EEPROM source, List<int> addresses, List<int> lengths, OperationCompletedCallback callback = null) : base(callback)
        {
            this.EEPROMSource = source;
            this.Addresses = addresses;
            this.Lengths = lengths;
            this.DataRead = new List<byte[]>();
        }

        protected override bool RunOperation()
        {
            /*///////////////////////////////////////
             * USB Reading EEPROM
             * Can only read up to 206 bytes at a time
             *////////////////////////////////////////
            while (Addresses.Count > 0)
            {
                int totalDataLength = 0;

                // Take the lengths of the sets to read while the total length of the data to be read stays under 206 bytes.
                List<int> lengths = Lengths.TakeWhile(x => (totalDataLength += x) < 206).ToList();

                // Take the number of locations to read as determined by the previous line.
                List<int> addresses = Addresses.Take(lengths.Count).ToList();

                // Take them off the front.
                Lengths = Lengths.Skip(lengths.Count).ToList();
                // This consumes the Addresses and Lengths properties, so both are empty after a
                // successful run.
                Addresses = Addresses.Skip(addresses.Count).ToList();

                // A single field of 206 bytes or more can never fit in a batch and fails the run.
                if (lengths.Count == 0 || addresses.Count == 0)
                {
                    Utilities.Logger.Error("EEPROM Read requested a field exceeding API limit.");
                    return false;
                }

                EEPROMReadConversation eepromReadConversation = new EEPROMReadConversation(EEPROMSource, addresses, lengths);
                eepromReadConversation.Run(connection);

                // Return false if the response status is false.
                if (!eepromReadConversation.ResponseStatus)
                {
                    return false;
                }

                // Tack these read bytes on the back. They must be done in order.
                this.DataRead = this.DataRead.Concat(eepromReadConversation.DataRead).ToList();
            }

            return true;
        }
    }
}
