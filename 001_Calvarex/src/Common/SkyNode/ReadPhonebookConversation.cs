/*
 * Reads phonebook slots from the MCU EEPROM one at a time, each through its own
 * EEPROMReadConversation run as a sub-conversation. Every slot is decoded into a PhonebookEntry
 * holding its number and name. The slot list can be given directly or taken from the indexes of
 * existing entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    public class ReadPhonebookConversation : ConversationBase
    {
        public List<PhonebookEntry> EntriesRead
        {
            get { return entriesRead; }
        }

        private List<int> slotsToRead;
        private List<PhonebookEntry> entriesRead;

        public ReadPhonebookConversation(List<int> slotsToRead)
        {
            this.slotsToRead = slotsToRead;
            this.entriesRead = new List<PhonebookEntry>();
        }

        public ReadPhonebookConversation(List<PhonebookEntry> entriesToRead)
        {
            this.slotsToRead = entriesToRead.Select(entry => entry.Index).ToList();
            this.entriesRead = new List<PhonebookEntry>();
        }

        protected override bool RunConversation()
        {
            foreach(int slot in slotsToRead)
            {
                EEPROMReadConversation readConversation = new EEPROMReadConversation(DeviceConstants.EEPROM.MCU);

                // Slots are fixed-size records laid end to end from PHONEBOOK_START_ADDR. Slot n
                // starts n slot lengths past that address.
                int readAddress = DeviceConstants.PHONEBOOK_START_ADDR + slot * DeviceConstants.PHONEBOOK_SLOT_LENGTH;

                readConversation.AddLocationToRead(readAddress, DeviceConstants.PHONEBOOK_SLOT_LENGTH);

                this.RunSubConversation(readConversation);

                // A failed read aborts the whole run with false. Entries already decoded stay in
                // EntriesRead.
                if(!readConversation.ResponseStatus)
                {
                    return false;
                }

                byte[] bytes = readConversation.DataRead[0];

                // A short reply is skipped silently, so EntriesRead can hold fewer entries than
                // the number of slots requested.
                if(bytes.Length >= DeviceConstants.PHONEBOOK_SLOT_LENGTH)
                {
                    // The number occupies the first PHONEBOOK_NUMBER_LENGTH bytes and the name
                    // follows it. NUL padding is trimmed from both ends of each.
                    string number = Encoding.ASCII.GetString(bytes, 0, DeviceConstants.PHONEBOOK_NUMBER_LENGTH);
                    number = number.Trim('\0');

                    string name = Encoding.ASCII.GetString(bytes, DeviceConstants.PHONEBOOK_NUMBER_LENGTH, DeviceConstants.PHONEBOOK_NAME_LENGTH);
                    name = name.Trim('\0');

                    PhonebookEntry entry = new PhonebookEntry(slot, name, number, true);

                    this.entriesRead.Add(entry);
                }
            }

            return true;
        }
    }
}
