using System;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.LFA;

namespace Calvarex.Common.NewSkyNode
{
    public class RequestPhonebookEntryOperation : Operation
    {
        // Unique identifier of this directory in this device's phonebook.
        private ushort Identifier { get; set; }
        // index of desired entry
        private byte Index { get; set; }
        // Information about this directory/entry
        public PhonebookEntryResp Entry { get; set; }
            
        /// <summary>
        /// Default Constructor required for LFA and MessageConversation
        /// </summary>
        public RequestPhonebookEntryOperation() 
        {}

        /// <summary>
        /// Alternate Constructor
        /// </summary>
        public RequestPhonebookEntryOperation(ushort identifier, byte index,
                                 Operation.OperationCompletedCallback callback)
            : base(callback)
        {
            Identifier = identifier;
	    Index = index;
        }

        /// <summary>
        /// Entry is copied even when the run fails, in which case it may be null.
        /// </summary>
        protected override bool RunOperation()
        {
            RequestPhonebookEntryConversation c = new RequestPhonebookEntryConversation(Identifier, Index);
            bool ret = c.Run(connection);
            Entry = c.Entry;
            return ret;
        }
    }
}
