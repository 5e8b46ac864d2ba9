/*
 * Fetches the device's current readout file. It sends two filesystem sync commands three seconds
 * apart and takes the filename and size from the second reply. It then downloads that file from
 * the Log directory with DownloadFileConversation and exposes the result as File.
 */
using System.Threading.Tasks;

using Calvarex.Common.Utilities;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.LFA;

namespace Calvarex.Common.LFA
{
    public class GetReadoutConversation : ConversationBase
    {
        private const int READ_TIMEOUT = 5000;

        private DeviceFile mFile;
        public DeviceFile File
        {
            get { return mFile; }
        }

        protected override bool RunConversation()
        {

            this.IssueCommand(new SyncFileSystemCommand());
            WaitForResponse(READ_TIMEOUT);
            SyncFileSystemResponse syncResp = Response as SyncFileSystemResponse;
            string lastFilename = syncResp.Filename;
            Task.Delay(3000).Wait();
            this.IssueCommand(new SyncFileSystemCommand());
            WaitForResponse(READ_TIMEOUT);
            syncResp = Response as SyncFileSystemResponse;

            // An empty name or a zero size is only logged. The download is still attempted, and
            // File is whatever that sub-conversation produced.
            if (string.IsNullOrEmpty(syncResp.Filename) || syncResp.Size == 0)
            {
                Logger.Error("Sync response contained an empty filename.");
            }
            DownloadFileConversation dlf = new DownloadFileConversation(syncResp.Filename, syncResp.Size);
            this.RunSubConversation(dlf);
            this.mFile = dlf.File;
            return true;
        }

    }
}
