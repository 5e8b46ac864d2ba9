using System.Timers;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.NewSkyNode
{
    public class RequestPhonebookDirectoryInfoConversation : ConversationBase
    {
        // Information about this directory/entry
        public PhonebookDirInfo DirInfo { get; set; }
        // Unique identifier of this directory in this device's phonebook.
        private ushort Identifier { get; set; }

        /// <summary>
        /// Constructor taking the identifier of the requested directory
        /// </summary>
        public RequestPhonebookDirectoryInfoConversation(ushort identifier)
        {
           Identifier = identifier;
        }

        /// <summary>
        /// Returns false when the reply is missing or of another type. DirInfo is then left as it
        /// was.
        /// </summary>
        protected override bool RunConversation()
        {
            IssueCommand(new RequestPhonebookDirectoryInfoCommand(Identifier));
            WaitForResponse();

            RequestPhonebookDirectoryInfoResponse rsp = Response as RequestPhonebookDirectoryInfoResponse;
            if (rsp == null)
            {
                return false;
            }

            DirInfo = rsp.DirInfo;
            
            return true;
        }
    }
}
