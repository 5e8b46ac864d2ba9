/*
 * Writes phonebook entries to the MCU EEPROM, one slot per EEPROMWriteConversation. Each entry's
 * number and name are packed into a fixed-length buffer, and whether the write succeeded is
 * recorded by slot index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    public class WritePhonebookConversation : ConversationBase
    {
        public Dictionary<int, bool> SlotWriteSuccesses
        {
            get { return slotWriteSuccesses; }
        }

        private List<PhonebookEntry> entriesToWrite;
        private Dictionary<int, bool> slotWriteSuccesses;

        public WritePhonebookConversation(List<PhonebookEntry> entryList)
        {
            this.entriesToWrite = entryList;
            this.slotWriteSuccesses = new Dictionary<int, bool>();
        }

        protected override bool RunConversation()
        {
            foreach(PhonebookEntry entry in entriesToWrite)
            {
                List<int> addresses = new List<int>();
                List<byte[]> writeBuffers = new List<byte[]>();

                int thisAddress = DeviceConstants.PHONEBOOK_START_ADDR + entry.Index * DeviceConstants.PHONEBOOK_SLOT_LENGTH;

                // The new buffer starts zeroed, so bytes after the number and name remain NUL
                // padding, which ReadPhonebookConversation trims when reading.
                byte[] writeBuffer = new byte[DeviceConstants.PHONEBOOK_SLOT_LENGTH];

                byte[] phoneBytes = Encoding.ASCII.GetBytes(entry.PhoneNumber);
                // Numbers and names longer than their fields are truncated, not rejected.
                int length = Math.Min(phoneBytes.Length, DeviceConstants.PHONEBOOK_NUMBER_LENGTH);

                Array.Copy(phoneBytes, writeBuffer, length);

                byte[] nameBytes = Encoding.ASCII.GetBytes(entry.Name);
                length = Math.Min(nameBytes.Length, DeviceConstants.PHONEBOOK_NAME_LENGTH);

                Array.Copy(nameBytes, 0, writeBuffer, DeviceConstants.PHONEBOOK_NUMBER_LENGTH, length);

                addresses.Add(thisAddress);
                writeBuffers.Add(writeBuffer);

                EEPROMWriteConversation writeConversation = new EEPROMWriteConversation(DeviceConstants.EEPROM.MCU, addresses, writeBuffers);

                RunSubConversation(writeConversation);

                // If the same index appears twice, only the result of the last write is kept.
                slotWriteSuccesses[entry.Index] = writeConversation.WriteSuccess;
            }

            // Always returns true. Write failures show up only in SlotWriteSuccesses.
            return true;
        }
    }
}
