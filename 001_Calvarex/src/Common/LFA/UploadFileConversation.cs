/*
 * Sends a byte array to the device as a file by running a fixed series of command and reply steps
 * over one connection. The steps are open, one write per block, close, CRC check and commit.
 * StatusOK waits after each command and checks that the reply has the expected type and an OK
 * status. Progress goes out through OnProgressChanged. Cancellation is polled only between blocks.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// Writes a file to the device: open for writing, write in blocks, close, compare the
    /// device's CRC of the file with the local one, then commit. Returns false at the first
    /// step the device refuses; the file is committed only when the CRCs match.
    /// </summary>
    public class UploadFileConversation : ConversationBase
    {
        /// <summary>
        /// Passed to WaitForResponse for every step's reply.
        /// </summary>
        private const int READ_TIMEOUT = 10000;
        /// <summary>
        /// Data is split into blocks of this size, and only the last block is shorter. For example,
        /// 2500 bytes go out as 1024, 1024 and 452.
        /// </summary>
        private const int BLOCK_SIZE = 1024;

        private DeviceConstants.Directory mDirectory;
        private string mFilename;
        private byte[] mData;
        /// <summary>
        /// Null for a named upload. When set, the open uses this slot in place of a file name.
        /// </summary>
        private int? mPhonebook;

        public UploadFileConversation(DeviceConstants.Directory directory, string filename, byte[] data)
        {
            mDirectory = directory;
            mFilename = filename;
            mData = data;
        }

        /// <summary>
        /// Uploads into phonebook slot phonebook, which has no file name.
        /// </summary>
        public UploadFileConversation(DeviceConstants.Directory directory, int phonebook, byte[] data) : this(directory, string.Empty, data)
        {
            // The chained constructor has already set mFilename to empty. Log and progress labels
            // therefore show no name for a slot upload.
            mPhonebook = phonebook;
        }

        protected override bool RunConversation()
        {
            OnProgressChanged("Opening " + mFilename, 0);
            // Both forms open with CREATE_WRITE_ALWAYS. The slot form is chosen whenever
            // mPhonebook has a value.
            IssueCommand(mPhonebook.HasValue
                ? new OpenFileCommand(mDirectory, OpenFileCommand.OpenAttribute.CREATE_WRITE_ALWAYS, 0, mPhonebook.Value)
                : new OpenFileCommand(mDirectory, OpenFileCommand.OpenAttribute.CREATE_WRITE_ALWAYS, 0, mFilename));
            if (!StatusOK<OpenFileResponse>(r => r.Status, "Open"))
            {
                return false;
            }

            // With empty data the loop is skipped, so no write is sent and the conversation goes
            // straight to close.
            for (int offset = 0; offset < mData.Length; offset += BLOCK_SIZE)
            {
                // Checked once before each block. A cancel returns false at once, and no close or
                // commit is sent.
                if (Connection.Cancel)
                {
                    Logger.Info("Upload of {0} cancelled.", mFilename);
                    return false;
                }
                // The size is the smaller of BLOCK_SIZE and the remaining bytes.
                byte[] block = new byte[Math.Min(BLOCK_SIZE, mData.Length - offset)];
                Array.Copy(mData, offset, block, 0, block.Length);
                IssueCommand(new WriteFileCommand(block));
                if (!StatusOK<WriteFileResponse>(r => r.Status, "Write"))
                {
                    return false;
                }
                // The percent counts the bytes sent so far and is truncated by the int cast. For
                // example, 1024 of 2500 bytes gives 40.96, which is reported as 40.
                OnProgressChanged("Uploading " + mFilename, (int)(100.0 * (offset + block.Length) / mData.Length));
            }

            IssueCommand(new CloseFileCommand());
            if (!StatusOK<CloseFileResponse>(r => r.Status, "Close"))
            {
                return false;
            }

            // The device computes its CRC of the file once the file is closed. The check uses the
            // directory and name passed here.
            IssueCommand(new CalcFileCRCCommand(mDirectory, mFilename));
            if (!StatusOK<CalcFileCRCResponse>(r => r.Status, "CRC"))
            {
                return false;
            }
            // The local CRC covers the whole of mData, so it matches only if every block was
            // stored intact.
            int localCRC = Util.getCrc(mData, 0, mData.Length);
            // This cast cannot fail, because StatusOK<CalcFileCRCResponse> has just confirmed the
            // reply type.
            int deviceCRC = ((CalcFileCRCResponse)Response).FileCRC;
            // On a mismatch the file stays closed but uncommitted, and the upload reports failure.
            if (deviceCRC != localCRC)
            {
                Logger.Warn("Upload of {0} failed: device CRC {1:X4}, local CRC {2:X4}.", mFilename, deviceCRC, localCRC);
                return false;
            }

            IssueCommand(new CommitFileCommand(mDirectory, mFilename));
            if (!StatusOK<CommitFileResponse>(r => r.Status, "Commit"))
            {
                return false;
            }
            OnProgressChanged("Upload complete", 100);
            return true;
        }

        /// <summary>
        /// Waits for the reply to the command just issued, then reads Response as T. A reply of
        /// another type, or none, returns false. A status other than OK also returns false. The
        /// step name appears in each log line.
        /// </summary>
        private bool StatusOK<T>(Func<T, DeviceConstants.RESPONSE_STATUS> status, string step) where T : Response
        {
            WaitForResponse(READ_TIMEOUT);
            T response = Response as T;
            if (response == null)
            {
                Logger.Warn("{0} of {1}: unexpected response.", step, mFilename);
                return false;
            }
            if (status(response) != DeviceConstants.RESPONSE_STATUS.OK)
            {
                Logger.Warn("{0} of {1} returned {2}.", step, mFilename, status(response));
                return false;
            }
            return true;
        }
    }
}
