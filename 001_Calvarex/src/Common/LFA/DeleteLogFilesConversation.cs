/*
 * Deletes a requested set of log files, but only those that a fresh directory listing shows are on
 * the device. RunConversation first runs a DirectoryListingConversation as a sub-conversation. For
 * each listed file whose name was requested, it calls DeleteFile, which issues a
 * DeleteFileCommand, and then records the name. Requested names that were never deleted are
 * reported as not present, but only when the listing finished completely.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvarex.Common.LFA
{
    public class DeleteLogFilesConversation : ConversationBase
    {
        
        private const int READ_TIMEOUT = 5000;
        private List<string> mFilenames;

        /// <summary>
        /// Holds each requested name that was found in the listing. A name is added after every
        /// DeleteFile call, whatever bool that call returns.
        /// </summary>
        private List<string> mDeletedFiles = new List<string>();
        public List<string> DeletedFiles
        {
            get {
                return this.mDeletedFiles;
            }
        }

        private List<string> mFilesNotPresent = new List<string>();
        public List<string> FilesNotPresent
        {
            get
            {
                return this.mFilesNotPresent;
            }
        }

        /// <param name="filenames">List of filenames to delete.</param>
        public DeleteLogFilesConversation(List<string> filenames)
        {
            this.mFilenames = filenames;
        }

        #region ConversationBase
        protected override bool RunConversation()
        {
            DirectoryListingConversation dlc = new DirectoryListingConversation(DeviceConstants.Directory.Log);
            this.RunSubConversation(dlc);
            foreach (DirectoryListing dl in dlc.Files)
            {
                if (mFilenames.Contains(dl.filename))
                {
                    // Progress is reported before each delete. With 4 requested names, the first
                    // file shows 0%, the second 25%, the third 50%, and so on.
                    OnProgressChanged("Deleting Confirmed Files", (int)((100.0 / (double)mFilenames.Count) * (double)mDeletedFiles.Count));
                    DeleteFile(dl);
                    mDeletedFiles.Add(dl.filename);
                }
            }
            // A partial listing cannot prove that a file is absent. FilesNotPresent therefore
            // stays empty unless the listing reached its final segment.
            if (dlc.CompleteListing)
            {
                foreach (string file in mFilenames)
                {
                    if (!mDeletedFiles.Contains(file))
                    {
                        mFilesNotPresent.Add(file);
                    }
                }
            }
            OnProgressChanged("Done", 0);
            return true;
        }

        private bool DeleteFile(DirectoryListing file)
        {
            Logger.Info("Deleting File: {0}.", file.filename);
            this.IssueCommand(new DeleteFileCommand(DeviceConstants.Directory.Log, file.filename));
            this.WaitForResponse(READ_TIMEOUT);
            DeleteFileResponse dfr = Response as DeleteFileResponse;
            if (dfr == null)
            {
                Logger.Warn("DeleteFile: No Response");
                return false;
            }
            if (dfr.Status != DeviceConstants.RESPONSE_STATUS.OK)
            {
                Logger.Warn("DeleteFile: Failed to delete file. (Response Status: {0}(0x{1}))", dfr.Status, ((int)dfr.Status).ToString("X2"));
                return false;
            }

            Logger.Debug("{0} deleted.", file.filename);
            return true;
        }
        #endregion
    }
}
