/*
 * Fetches the file list of one device directory, which can arrive as several response segments.
 * RunConversation sends one GetDirectoryListingCommand and keeps waiting for replies. Each
 * segment's files are appended to Files until a segment index of 0xffff marks the last segment and
 * sets CompleteListing.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;
using System.Collections.Generic;

namespace Calvarex.Common.LFA
{
    public class DirectoryListingConversation : ConversationBase
    {
        public DirectoryListingConversation(DeviceConstants.Directory directory)
        {
            mDirectory = directory;
        }

        private DeviceConstants.Directory mDirectory;

        private bool mCompleteListing = false;
        private List<DirectoryListing> mFiles = new List<DirectoryListing>();
        public List<DirectoryListing> Files
        {
            get {
                return mFiles;
            }
            
        }
        public bool CompleteListing
        {
            get
            {
                return mCompleteListing;
            }
        }

        #region ConversationBase
        protected override bool RunConversation()
        {
            this.IssueCommand(new GetDirectoryListingCommand(this.mDirectory));
            try
            {
                // An error status or a payload error ends the loop with CompleteListing still
                // false. The conversation still returns true and keeps whatever files have arrived
                // so far.
                while (!mCompleteListing)
                {
                    this.WaitForResponse(5000);
                    GetDirectoryListingResponse dlr = Response as GetDirectoryListingResponse;
                    if (dlr == null)
                    {
                        throw new Exception("Unexpected response.");
                    }
                    if (dlr.Status != DeviceConstants.RESPONSE_STATUS.OK)
                    {
                        Logger.Warn("GetDirectoryListing returned an error status: {0}", dlr.Status.ToString());
                        return true;
                    }
                    if (dlr.PayloadError)
                    {
                        Logger.Warn("GetDirectoryListing had a payload error.");
                        return true;
                    }
                    mFiles.AddRange(dlr.Files);
                    mCompleteListing = dlr.SegmentIndex == 0xffff;
                }
            }
            catch (TimeoutException)
            {
                // A timeout is swallowed once at least one file has been collected, which leaves a
                // partial listing. With nothing collected, the timeout is rethrown to the caller.
                if (mFiles.Count > 0)
                {
                    return true;
                }
                throw;
            }
            return true;
        }
        #endregion


    }
}
