/*
 * Uploads one DeviceFile by building an UploadFileConversation for it and running that on the
 * connection. The conversation's progress labels and percents are copied into UserFeedback and
 * WriteProgress, and each change is reported. Before and after the run, SetInProgress raises and
 * then clears the firmware and config busy flags. The flags are set both here and on the
 * connection manager.
 */
using Calvarex.Common.DeviceAPI;
using System.IO;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// Uploads a firmware, config or phonebook file through UploadFileConversation and reports
    /// its progress. A config file is stored on the device as config.txt, as the service does.
    /// </summary>
    public class UploadFileOperation : OperationReportsProgress
    {
        /// <summary>
        /// Every config upload goes to this fixed name, whatever the local file is called.
        /// </summary>
        private const string CONFIG_FILENAME = "config.txt";

        private DeviceFile file;
        /// <summary>
        /// Stays null unless the constructor taking a slot was used. When set, the upload goes to
        /// that slot instead of to a name.
        /// </summary>
        private int? phonebook;

        public UploadFileOperation(DeviceFile file) : this(file, null)
        {
        }

        public UploadFileOperation(DeviceFile file, OperationProgressChanged callback) : base(callback)
        {
            this.file = file;
        }

        public UploadFileOperation(DeviceFile file, OperationProgressChanged callback, int phonebook) : this(file, callback)
        {
            this.phonebook = phonebook;
        }

        public bool FirmwareUpdateInProgress { get; private set; }
        public bool ConfigUpdateInProgress { get; private set; }
        public string UserFeedback { get; private set; }
        public int WriteProgress { get; private set; }

        protected override bool RunOperation()
        {
            bool result = false;
            // Runs before the try. Flags set here are cleared in the finally block even when the
            // conversation throws.
            SetInProgress(true);
            try
            {
                // The target directory depends only on the file's type.
                DeviceConstants.Directory directory = DeviceConstants.DirectoryForFile(file.Type);
                UploadFileConversation conversation;
                if (phonebook.HasValue)
                {
                    conversation = new UploadFileConversation(directory, phonebook.Value, file.Bytes);
                }
                else
                {
                    // Path.GetFileName drops any directory part, so "dir/app.bin" is stored as
                    // "app.bin".
                    string name = file.Type == DeviceFile.FileType.Config ? CONFIG_FILENAME : Path.GetFileName(file.Filename);
                    conversation = new UploadFileConversation(directory, name, file.Bytes);
                }
                // Each step of the conversation overwrites the label and percent and then pushes a
                // progress report.
                conversation.ProgressChanged += (label, percent) =>
                {
                    UserFeedback = label;
                    WriteProgress = percent;
                    ReportProgress();
                };
                // result stays false if Run throws, so the finally block then reports failure.
                result = conversation.Run(connection);
                return result;
            }
            finally
            {
                // This overwrites the conversation's last label with a fixed outcome text.
                UserFeedback = result ? "Upload complete." : "Upload failed.";
                SetInProgress(false);
            }
        }

        /// <summary>
        /// A flag is true only while inProgress holds and the file has the matching type. Other
        /// file types clear both flags. The config flag reaches the manager only when it is an
        /// LFAConnectionManager, while the firmware flag is always copied.
        /// </summary>
        private void SetInProgress(bool inProgress)
        {
            FirmwareUpdateInProgress = inProgress && file.Type == DeviceFile.FileType.Firmware;
            ConfigUpdateInProgress = inProgress && file.Type == DeviceFile.FileType.Config;
            connectionManager.FirmwareUpdateInProgress = FirmwareUpdateInProgress;
            LFAConnectionManager lfa = connectionManager as LFAConnectionManager;
            if (lfa != null)
            {
                lfa.ConfigUpdateInProgress = ConfigUpdateInProgress;
            }
            ReportProgress();
        }
    }
}
