/*
 * Writes raw byte blocks to a chosen EEPROM at given addresses in one write conversation. If
 * asked, it then reads the same ranges back to confirm the bytes match. Addresses and data blocks
 * are paired by index, and both lists are kept by reference rather than copied.
 */
using Calvarex.Common.DeviceAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvarex.Common.SkyNode
{
    public class WriteToEEPROMOperation : Operation
    {
        private bool validate;

        public DeviceConstants.EEPROM TargetEEPROM { get; }
        public List<int> Addresses { get; }
        public List<byte[]> Data { get; }
        public string ResponseStatus { get; private set; }
        public bool Validated { get; private set; }

        public WriteToEEPROMOperation(DeviceConstants.EEPROM target, List<int> addresses, List<byte[]> data, OperationCompletedCallback callback, bool validate)
                            : base(callback)
        {
            // Pairing by index needs equal counts; e.g. two addresses with one data block throw
            // here, before any device traffic.
            if (addresses.Count != data.Count)
                throw new ArgumentException("EEPROM Write requires the same number of addresses as data segments.");
            this.validate = validate;
            TargetEEPROM = target;
            Addresses = addresses;
            Data = data;
        }

        public WriteToEEPROMOperation(DeviceConstants.EEPROM target, List<int> addresses, List<byte[]> data, bool validate) : this(target, addresses, data, null, validate) { }

        protected override bool RunOperation()
        {
            var wrtConv = new EEPROMWriteConversation(TargetEEPROM, Addresses, Data);
            wrtConv.Run(connection);
            ResponseStatus = wrtConv.ResponseStatus;
            
            // NOTE: I am not handling mode changes here since general config writting is expected to work outside of idle mode.
            if (!wrtConv.WriteSuccess)
            {
                return false;
            }
            // Without validation the operation succeeds on the write alone, and Validated stays
            // false.
            if (!validate)
                return true;

            // Reads back exactly as many bytes as were written at each address: data [[1,2],[3]]
            // reads 2 bytes, then 1 byte.
            var dataLengths = Data.Select(datum => datum.Length).ToList();
            var readConversation = new EEPROMReadConversation(TargetEEPROM, Addresses, dataLengths);
            readConversation.Run(connection);
            // A failed read-back returns false with Validated still false, even though the write
            // itself succeeded.
            if (!readConversation.ResponseStatus)
            {
                return false;
            }
            // Set true first and cleared at the first block whose bytes differ, so Validated ends
            // true only if every block matches.
            Validated = true;
            for (int i = 0; i < Data.Count; i++)
            {
                if (!readConversation.DataRead[i].SequenceEqual(Data[i]))
                {
                    Validated = false;
                    break;
                }
            }
            return Validated;
        }
    }
}
