using System;
using System.Timers;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.NewSkyNode
{
    public class RequestPhonebookEntryConversation : ConversationBase
    {
        // Information about this entry
        public PhonebookEntryResp Entry { get; set; }
        // Unique identifier of
        // this directory in this device's phonebook.
        private ushort Identifier { get; set; }
        // index of desired entry
        private byte Index { get; set; }

        /// <summary>
        /// Constructor taking the directory identifier and entry index
        /// </summary>
        public RequestPhonebookEntryConversation(ushort identifier, byte index)
        {
           Identifier = identifier;
	   Index = index;
        }

        /// <summary>
        /// Returns false when the reply is missing or of another type. Entry is then left as it
        /// was.
        /// </summary>
        protected override bool RunConversation()
        {
            IssueCommand(new RequestPhonebookEntryCommand(Identifier, Index));
            WaitForResponse();

            RequestPhonebookEntryResponse rsp = Response as RequestPhonebookEntryResponse;
            if (rsp == null)
            {
                return false;
            }

            Entry = rsp.Entry;
            
            return true;
        }
    }
}
