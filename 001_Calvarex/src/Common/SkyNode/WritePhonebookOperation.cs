/*
 * Writes the entries through a phonebook write conversation on the operation's connection. When
 * validate is set, it then reads the same entries back through a read conversation and compares
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Writes phonebook entries to their slots. Succeeds when every slot was written and, with
    /// validate, reads back the same names and numbers.
    /// </summary>
    public class WritePhonebookOperation : Operation
    {
        private List<PhonebookEntry> entries;
        private bool validate;

        public WritePhonebookOperation(List<PhonebookEntry> entries, OperationCompletedCallback callback, bool validate) : base(callback)
        {
            this.entries = entries;
            this.validate = validate;
        }

        protected override bool RunOperation()
        {
            var writeConversation = new WritePhonebookConversation(entries);
            // A failed conversation or any slot reported false ends the operation with false,
            // before any read-back.
            if (!writeConversation.Run(connection) || writeConversation.SlotWriteSuccesses.Values.Contains(false))
            {
                return false;
            }
            if (!validate)
            {
                return true;
            }

            var readConversation = new ReadPhonebookConversation(entries);
            // Each written entry needs a read entry with the same Index, Name and PhoneNumber;
            // extra read entries are ignored, and an empty list passes whenever the read
            // conversation succeeds.
            return readConversation.Run(connection) && entries.All(e => readConversation.EntriesRead.Any(r =>
                r.Index == e.Index && r.Name == e.Name && r.PhoneNumber == e.PhoneNumber));
        }
    }
}
