using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// Downloads all files on the ObdeNo.  If List of filesToIgnore is not null, files in the list will not be downloaded.
    /// </summary>
    public class DownloadAllFilesConversation : ConversationBase
    {
        private ILocalFileStorage mMetaStore;

        private DeviceConstants.Directory mDirectory;

        private bool mAllDownloaded = false;
        public bool AllDownloaded
        {
            get
            {
                return this.mAllDownloaded;
            }
        }

        private const int READ_TIMEOUT = 10000;
        private const int MAX_DOWNLOAD_RETRIES = 5;
        private List<string> mFilesToIgnore = new List<string>();
        public List<string> FilesToIgnore
        {
            get
            {
                return this.mFilesToIgnore;
            }
        }
        private List<string> mFilesWithReadErrors = new List<string>();
        public List<string> FilesWithReadErrors
        {
            get
            {
                return this.mFilesWithReadErrors;
            }
        }
        private Dictionary<string, int> mPartialFiles = new Dictionary<string, int>();
        private Dictionary<string, int> mFileProgress = new Dictionary<string, int>();

        private Regex mExtensionRegex = new Regex("[A-Fa-f0-9]{3}");
        public event DownloadFileConversation.FileDownloadedHandler FileDownloaded;

        public bool DeleteAfterDownload
        {
            get;
            set;
        }

        private string mProgressLabel = string.Empty;
            
        /// <summary>
        /// Downloads all files on the ObdeNo.  If List of filesToIgnore is not null, files in the list will not be downloaded.
        /// </summary>
        /// <param name="filesToIgnore"></param>
        public DownloadAllFilesConversation(List<string> filesToIgnore = null, ILocalFileStorage meta = null,
            DeviceConstants.Directory directory = DeviceConstants.Directory.Log)
        {
            if (filesToIgnore != null)
            {
                this.mFilesToIgnore = filesToIgnore;
            }
            mMetaStore = meta;
            if (mMetaStore != null)
            {
                // Maps a filename to the byte count already stored locally, so downloads can
                // resume.
                mPartialFiles = mMetaStore.GetPartialFileNames(directory);
            }
            mDirectory = directory;
        }

        #region ConversationBase
        protected override bool RunConversation()
        {

            //Sync the filesystem due to 1.0.27 file corruption take care of by #filesystem
            if (Connection.Firmware.StartsWith("1") && (short.Parse(Connection.Firmware.Split('.')[2]) < 28))
            {
                Logger.Info("Synching ObdeNo filesystem.");
                this.IssueCommand(new SyncFileSystemCommand());
                this.WaitForResponse(READ_TIMEOUT);
                // The response is waited for but not checked, so a failed sync does not stop the
                // download.
            }

            DirectoryListingConversation dlc = new DirectoryListingConversation(mDirectory);
            this.RunSubConversation(dlc);
            int fileNumber = 1;


            dlc.Files.RemoveAll(f => mFilesToIgnore.Contains(f.filename)); //Files we already have...
            dlc.Files.RemoveAll(f => //Filter out the ones that don't match the lognnn / logxxx patterns.
                {
                    // Assumes every filename has at least 12 characters; a shorter name throws in
                    // Substring. It keeps extension "L00" or any extension containing three hex
                    // digits.
                    string ext = f.filename.Substring(9, 3);
                    if (ext.ToUpper() == "L00") { return false; }
                    if (mExtensionRegex.IsMatch(ext)) { return false; }
                    return true;
                });

            // Sorting makes files download in DeviceFile.Compare order.
            dlc.Files.Sort(DeviceFile.Compare);
            List<string> deleteList = new List<string>();
            foreach (DirectoryListing file in dlc.Files)
            {
                mProgressLabel = "File " + fileNumber.ToString() + " of " + dlc.Files.Count.ToString();
                DownloadFileConversation.FailStates failState = DownloadFileConversation.FailStates.OK;
                // CRC errors and NOT_READY are retried up to MAX_DOWNLOAD_RETRIES times; a file that
                // still fails stays on the unit for a later download.
                int retries = 0;
                do
                {
                    if ((failState == DownloadFileConversation.FailStates.CRC_ERRROR || failState == DownloadFileConversation.FailStates.NOT_READY))
                    {
                        Logger.Warn("Retrying File download...");
                    }
                    failState = DownloadFile(file);
                }
                while ((failState == DownloadFileConversation.FailStates.CRC_ERRROR || failState == DownloadFileConversation.FailStates.NOT_READY) && retries++ < MAX_DOWNLOAD_RETRIES);
                if (failState == DownloadFileConversation.FailStates.OK && !Connection.Cancel)
                {
                    // Only files downloaded OK are queued for deletion, so failed, partial or
                    // cancelled files stay on the device.
                    deleteList.Add(file.filename);
                }
                if (failState == DownloadFileConversation.FailStates.READ_ERROR)
                {
                    mFilesWithReadErrors.Add(file.filename);
                }
                fileNumber++;
                if (Connection.Cancel) { break; }
            }

            // Every listed file was either downloaded (and queued for deletion) or failed to read.
            if (deleteList.Count + mFilesWithReadErrors.Count == dlc.Files.Count)
            {
                mAllDownloaded = true;
            }

            if (DeleteAfterDownload)
            {
                Logger.Info("DeleteAfterDownload flag is set; Deleting downloaded files from the ObdeNo.");
                DeleteLogFilesConversation dlfc = new DeleteLogFilesConversation(deleteList);
                this.RunSubConversation(dlfc);
            }
         
            return true;
        }
        #endregion

        private DownloadFileConversation.FailStates DownloadFile(DirectoryListing file)
        {
            DownloadFileConversation dlf;
            if (mPartialFiles.ContainsKey(file.filename))
            {
                Logger.Info("Resuming partial download of {0} at offset {1}.", file.filename, mPartialFiles[file.filename]);
                // Resume passes both the saved offset and the stored bytes;
                // DownloadFileConversation expects the offset to equal the byte count.
                dlf = new DownloadFileConversation(file.filename, file.size, mDirectory, mPartialFiles[file.filename], mMetaStore.LoadPartialFile(file.filename, this.mDirectory));
            }
            else
            {
                dlf = new DownloadFileConversation(file.filename, file.size, mDirectory);
            }
            dlf.ProgressChanged += new ProgressChangedHandler(dlf_ProgressChanged);
            dlf.FileBlockReceived += new DownloadFileConversation.FileBlockReceivedHandler(dlf_FileBlockReceived);
            this.RunSubConversation(dlf);

            if (dlf.FailState == DownloadFileConversation.FailStates.OK && dlf.File != null)
            {
                // Tells the store the file is finished, so it is not treated as partial next time.
                if (mMetaStore != null) { mMetaStore.PartialFileCompleted(dlf.File.Filename, mDirectory); }
                if (FileDownloaded != null)
                {
                    this.FileDownloaded(this, dlf.File);
                }
            }
            else
            {
                Logger.Warn("Download of file {0} failed, failstate: {1}.", file.filename, dlf.FailState.ToString());
            }
            return dlf.FailState;
        }
        
        void dlf_FileBlockReceived(string filename, int startIndex, List<byte> bytes)
        {
            if (mMetaStore != null)
            {
                mMetaStore.AppendPartialFile(filename, bytes.ToArray(), mDirectory);
                // Records the new resume offset as the block start plus its length. For example, a
                // 51200-byte block starting at 0 gives 51200.
                mPartialFiles[filename] = startIndex + bytes.Count;
            }
        }

        void dlf_ProgressChanged(string label, int percent)
        {
            this.OnProgressChanged(mProgressLabel + " " + label, percent);
        }

    }

}
