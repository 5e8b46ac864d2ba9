using Calvarex.Common.DeviceAPI;
using Calvarex.Common.LFA;

namespace Calvarex.Common.NewSkyNode
{
    /// <summary>
    /// Get information about a directory in the phonebook.
    /// </summary>
    public class RequestPhonebookDirectoryInfoOperation : Operation
    {
        // Unique identifier of this directory in this device's phonebook.
        private ushort Identifier { get; set; }
        // Information about this directory/entry
        public PhonebookDirInfo DirInfo { get; set; }
            
        /// <summary>
        /// Default Constructor required for LFA and MessageConversation
        /// </summary>
        public RequestPhonebookDirectoryInfoOperation() 
        {}

        /// <summary>
        /// Alternate Constructor
        /// </summary>
        public RequestPhonebookDirectoryInfoOperation(ushort identifier,
                                 Operation.OperationCompletedCallback callback)
            : base(callback)
        {
            Identifier = identifier;
        }

        /// <summary>
        /// DirInfo is copied even when the run fails, in which case it may be null.
        /// </summary>
        protected override bool RunOperation()
        {
            RequestPhonebookDirectoryInfoConversation c = new RequestPhonebookDirectoryInfoConversation(Identifier);
            bool ret = c.Run(connection);
            DirInfo = c.DirInfo;
            return ret;
        }
    }
}
