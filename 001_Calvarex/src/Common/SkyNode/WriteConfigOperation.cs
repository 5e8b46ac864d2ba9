using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Wrapper operation that can handle multiple EepromEntry objects
    /// </summary>
    public class WriteConfigOperation : Operation
    {
        /// <summary>
        /// addresses and fieldSizes are parallel lists in first-seen order, one length per distinct
        /// address.
        /// </summary>
        private List<int> addresses;
        private List<int> fieldSizes;
        private Dictionary<int, List<EepromEntry>> eepromEntriesToChange;
        private DeviceConstants.EEPROM target;
        private string responseStatus;
        private bool validate;
        private bool validated;

        /// <summary>
        /// Outermost index denotes the addresses and order that it was written.
        /// Innermost index denots the data written to this address and index.
        //  Ex: 
        ///     For Address [0][X], data data0 written first then data1 etc.
        ///     For Address [1][X]  ... etc
        /// </summary>
        public Dictionary<int, List<EepromEntry>> EntriesWritten { get { return eepromEntriesToChange; } }
        public string ResponseStatus { get { return responseStatus; } }
        public bool Validated { get { return validated; } }
        
        /// <summary>
        /// Entries sharing an address are grouped together. Only the first entry's length at that
        /// address is used as the field size, and later entries keep their input order.
        /// </summary>
        public WriteConfigOperation(DeviceConstants.EEPROM target, List<EepromEntry> entryList, OperationCompletedCallback callback, bool validate)
            : base(callback)
        {
            this.validate = validate;
            this.target = target;
            addresses = new List<int>();
            fieldSizes = new List<int>();
            eepromEntriesToChange = new Dictionary<int, List<EepromEntry>>();
            foreach (var entry in entryList)
            {
                if (!addresses.Contains(entry.Address))
                {
                    addresses.Add(entry.Address);
                    fieldSizes.Add((int)entry.Length);
                }
                if (!eepromEntriesToChange.ContainsKey(entry.Address))
                    eepromEntriesToChange.Add(entry.Address, new List<EepromEntry>());
                eepromEntriesToChange[entry.Address].Add(entry);
            }
        }

        public WriteConfigOperation(DeviceConstants.EEPROM target, List<EepromEntry> entryList, bool validate) : this(target, entryList, null, validate) { }

        protected override bool RunOperation()
        {
            // 1) read current data from EEPROM.
            var readConv = new EEPROMReadConversation(target, addresses, fieldSizes);
            // The current bytes are needed first because each entry changes only its own part of a
            // field, keeping the other bits.
            readConv.Run(connection);
            if (!readConv.ResponseStatus)
            {
                // We cannot handle the bitwise operations on out current config if
                // we don't know what the current config is.
                Logger.Error("Failed to read EEPROM, cannot perform write");
                return false;
            }

            var addDataList = readConv.DataRead;
            // 2) Modify the read data by using Entries w/ bitmasking
            for (int addIndex = 0; addIndex < addDataList.Count; addIndex++)
            {
                // DataRead is assumed to match addresses by index; each entry for an address is
                // applied in turn to the same buffer.
                foreach (var entry in eepromEntriesToChange[addresses[addIndex]])
                {
                    // Byte order depends on the target: MCU memory is little endian and every
                    // other target is big endian.
                    var bOrder = target == DeviceConstants.EEPROM.MCU ? EepromEntry.ByteOrder.LITTLE_ENDIAN : EepromEntry.ByteOrder.BIG_ENDIAN;
                    entry.ModifyCurrentConfigValue(addDataList[addIndex], bOrder);
                }
            }
            
            // 3) write modified data back to EEPROM at the same addresses
            var writeConv = new EEPROMWriteConversation(target, addresses, addDataList);
            writeConv.Run(connection);
            responseStatus = writeConv.ResponseStatus;
            if (!writeConv.WriteSuccess)
            {
                return false;
            }
            if (!validate)
                return true;

            // When validate is set, the same fields are read back and compared byte by byte with
            // what was written.
            readConv = new EEPROMReadConversation(target, addresses, fieldSizes);
            readConv.Run(connection);
            if (!readConv.ResponseStatus)
            {
                return false;
            }
            validated = true;
            for (int i = 0; i < addresses.Count; i++)
            {
                if (!readConv.DataRead[i].SequenceEqual(addDataList[i]))
                {
                    validated = false;
                    break;
                }
            }
            return validated;
        }
    }
}
