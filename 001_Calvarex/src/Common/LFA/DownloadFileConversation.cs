/*
 * Downloads one file from the device, optionally resuming at an offset with bytes already held.
 * RunConversation opens the file at that offset, then calls ReadBlock repeatedly; each call sends
 * a ReadFileCommand and gathers response segments until the final one. After every block it raises
 * FileBlockReceived so that a listener can persist progress. After closing, it deletes the file if
 * the device reported an ERROR status. File is built only when every expected byte arrived and
 * nothing was cancelled, and FailState says why a download stopped.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calvarex.Common.LFA
{
    public class DownloadFileConversation : ConversationBase
    {
        private const int READ_TIMEOUT = 5000;

        private string mFilename;
        private int mFileSize;
        private int mOffset;
        private DeviceConstants.Directory mDirectory;
        /// <summary>
        /// Bytes already downloaded for a resume. They seed the result, so the finished file holds
        /// them ahead of the newly read data.
        /// </summary>
        private byte[] mExistingBytes;

        /// <summary>
        /// Zero until CalculateBlockSize first runs. A value set earlier through BlockSize is kept,
        /// apart from the special case in that method.
        /// </summary>
        private int mBlockSize;
        public int BlockSize
        {
            get
            {
                return mBlockSize;
            }
            set
            {
                mBlockSize = value;
            }
        }

        /// <summary>
        /// Set by ReadBlock when a read is answered with an ERROR status. RunConversation then
        /// deletes the file after closing it.
        /// </summary>
        private bool mDeleteFile = false;
        private int USB_BLOCK_SIZE = 51200; //51200 <- this size appears to be the  maximum that the ObdeNo consistenly works with for usb>

        private DeviceFile mFile;
        public DeviceFile File
        {
            get
            {
                return mFile;
            }
        }

        /// <summary>
        /// READ_ERROR covers a reply of the wrong type or a failed read status, while NOT_READY and
        /// CRC_ERRROR narrow the cause. DownloadAllFilesConversation retries only those last two.
        /// </summary>
        public enum FailStates
        {
            OK, CRC_ERRROR, READ_ERROR, NOT_READY
        }
        private FailStates mFailState;
        public FailStates FailState
        {
            get
            {
                return mFailState;
            }
        }
        private bool mFirstBlockComplete;

        /// <summary>
        /// startIndex is the file offset of the block's first byte, so a handler can append blocks
        /// in order to rebuild the file.
        /// </summary>
        public delegate void FileBlockReceivedHandler(string filename, int startIndex, List<byte> bytes);
        public event FileBlockReceivedHandler FileBlockReceived;

        public delegate void FileDownloadedHandler(object sender, DeviceFile file);


        /// <summary>
        /// Downloads a file from the ObdeNo
        /// </summary>
        /// <param name="filename">Name of file being downloaded.</param>
        /// <param name="filesize">Size of file being downloaded</param>
        /// <param name="directory">Log or phonebook</param>
        /// <param name="offset">Starting offset of this download</param>
        /// <param name="existingProgress">Used if resuming a download.  Contents of existing file on disk.</param>
        public DownloadFileConversation(string filename, int filesize, DeviceConstants.Directory directory = DeviceConstants.Directory.Log, int offset = 0, byte[] existingProgress = null)
        {
            mFilename = filename;
            mFileSize = filesize;
            mOffset = offset;
            mExistingBytes = existingProgress;
            mDirectory = directory;
            // On a resume, the offset must equal the count of existing bytes, because reading
            // restarts at the offset and appends to those bytes. A mismatch is only logged.
            if (mOffset != 0 && mOffset != mExistingBytes.Length)
            {
                Logger.Error("The existing bytes array and the file offset must be equal. Offset: {0};  Existing Byte Count: {1}.", offset, existingProgress.Length);
            }
        }

        #region ConversationBase
        protected override bool RunConversation()
        {
            mFirstBlockComplete = false;
            mFailState = FailStates.OK;
            bool fileDone = false;
            int progress = mOffset;
            List<byte> mFileBytes = mExistingBytes == null ? new List<byte>() : new List<byte>(mExistingBytes);
            CalculateBlockSize();
            this.IssueCommand(new OpenFileCommand(mDirectory, OpenFileCommand.OpenAttribute.OPEN_READ_EXISTING, mOffset, mFilename));
            this.WaitForResponse(READ_TIMEOUT);
            OpenFileResponse ofr = Response as OpenFileResponse;

            // A missing or failed open reply returns false before any read, leaving FailState at
            // OK and File null.
            if (ofr == null)
            {
                return false;
            }
            if (ofr.Status != DeviceConstants.RESPONSE_STATUS.OK)
            {
                return false;
            }
            Logger.Info("Open File:  " + mFilename.PadRight(25) + ";  Offset: " + mOffset.ToString() + ";  Read Block Size: " + mBlockSize.ToString() + " bytes;  File Size: " + mFileSize.ToString() + " bytes.");

            while (!fileDone)
            {
                if (Connection.Cancel) { break; }
                List<byte> blockBytes = ReadBlock(progress);
                if (blockBytes != null)
                {
                    progress += blockBytes.Count;
                    // For example, a 120000-byte file read in 51200-byte blocks finishes after
                    // three blocks, with progress at 51200, then 102400, then 120000.
                    if (progress >= mFileSize)
                    {
                        fileDone = true;
                    }
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < 32 && i < blockBytes.Count; i++)
                    {
                        sb.Append(blockBytes[i].ToString("X2"));
                    }
                    mFileBytes.AddRange(blockBytes);
                    mFirstBlockComplete = true;
                    if (FileBlockReceived != null)
                    {
                        this.FileBlockReceived(mFilename, progress - blockBytes.Count, blockBytes);
                    }
                    
                }
                else
                {
                    Logger.Warn("Block error");
                    break;
                }
            }

            Logger.Info("Close File:  " + mFilename.PadRight(25));
            // The close is sent on every path after a successful open, including cancel and block
            // errors. It comes before any delete of the same file.
            this.IssueCommand(new CloseFileCommand());
            this.WaitForResponse(10000);

            if (fileDone)
            {
                Logger.Info("{0} Complete, {1}bytes of {2}.", mFilename, mFileBytes.Count, mFileSize);
                OnProgressChanged("File Complete", 100);
            }
            if (mDeleteFile)
            {
                DeleteLogFile(mFilename);
            }
            // A block error or a cancel leaves the byte count short. File then stays null, false
            // is returned, and FailState holds the cause of the read failure.
            if (!Connection.Cancel && mFileBytes.Count == mFileSize)
            {
                mFile = new DeviceFile(mFilename, mFileBytes.ToArray(), DeviceFile.FileType.Log);
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        private void CalculateBlockSize()
        {
            // The size is worked out once per object. Firmware starting with 2 reads the whole
            // file in one command, and other firmware uses 51200-byte reads; the connection method
            // does not change either choice.
            if (mBlockSize == 0)//first time block size is calculated, cache it!
            {
                if (Connection.Firmware.StartsWith("2"))
                {
                    mBlockSize = Connection.Method == DeviceConstants.ConnectionMethod.WiFi ? mFileSize : mFileSize; //always read full file
                }
                else
                {
                    mBlockSize = Connection.Method == DeviceConstants.ConnectionMethod.WiFi ? USB_BLOCK_SIZE : USB_BLOCK_SIZE;
                }
            }
            // With firmware 1.0.21 and a 1504-byte file, the first read is cut to 1024 bytes.
            // Because mBlockSize is then non-zero, it stays 1024, so the file is read as 1024
            // bytes and then 480.
            if (Connection.Firmware == "1.0.21" && !mFirstBlockComplete && mFileSize == 1504)
            {
                mBlockSize = 1024;
            }

        }

        private List<byte> ReadBlock(int offset)
        {

            CalculateBlockSize();
            List<byte> dataRead = new List<byte>();

            bool readComplete = false;
            // A read never goes past the end of the file. With 120000 bytes, offset 102400 and a
            // 51200 block, it asks for 17600.
            uint readSize = (uint)(Math.Min(this.mFileSize - offset, mBlockSize));
            this.IssueCommand(new ReadFileCommand(readSize));
            Logger.Debug("Reading {0} bytes from file {1}.", readSize, mFilename);
            DateTime beg = DateTime.UtcNow;
            // One read request can be answered by several segments. Data accumulates until a
            // segment index of 0xffff marks the last one.
            while (!readComplete)
            {
                this.WaitForResponse(READ_TIMEOUT);

                ReadFileResponse fileResponse = Response as ReadFileResponse;

                if (fileResponse == null)
                {
                    Logger.Warn("Unexpected response type: " + (Response == null ? "none" : Response.GetType().Name));
                    dataRead = null;
                    mFailState = FailStates.READ_ERROR;
                    break;
                }
                else
                {
                    // A CRC failure is recorded, but the loop keeps gathering the remaining
                    // segments. The block is discarded at the end because FailState is no longer
                    // OK.
                    if (!fileResponse.CRCPassed)
                    {
                        Logger.Warn("CRC failure");
                        mFailState = FailStates.CRC_ERRROR;
                    }

                    Logger.Debug("Got Read Response, segmentIndex: 0x{0}, dataLength: {1}", fileResponse.SegmentIndex.ToString("X"), fileResponse.ReceivedBytes.Length);

                    if (fileResponse.Status == DeviceConstants.RESPONSE_STATUS.OK)
                    {
                        dataRead.AddRange(fileResponse.ReceivedBytes);
                        // The percentage is of the whole file. At offset 51200 with 60000 bytes
                        // received, a 120000-byte file shows 111200 / 120000, which is 92.
                        int progress = (int)(((offset + dataRead.Count) / (double)mFileSize) * 100.0);
                        this.OnProgressChanged(mFilename, progress);
                        if (fileResponse.SegmentIndex == 0xffff)
                        {
                            readComplete = true;
                        }
                    }
                    else //error
                    {
                        mFailState = FailStates.READ_ERROR;
                        Logger.Warn(" Read Failure ({0}) for file: {1}", fileResponse.Status.ToString(), mFilename);

                        if (fileResponse.Status == DeviceConstants.RESPONSE_STATUS.NOT_READY)
                        {
                            mFailState = FailStates.NOT_READY;
                        }

                        // An ERROR status marks the file as corrupt so that it is deleted after
                        // the close. NOT_READY leaves the file in place for a retry.
                        if (fileResponse != null && fileResponse.Status == DeviceConstants.RESPONSE_STATUS.ERROR)
                        {
                            Logger.Warn("File {0} is corrupt; deleting.", mFilename);
                            mDeleteFile = true;
                        }
                        dataRead = null;
                        break;
                    }
                }
            }
            if (dataRead != null)
            {
                Logger.Debug("Block Completed: {0:0.}kbit/s", (readSize * 8) / (1024.0 * ((DateTime.UtcNow - beg).TotalSeconds)));
            }
            // mFailState is reset to OK only at the start of a run, so once a block fails, every
            // later block in this run also returns null.
            if (mFailState != FailStates.OK) { return null; }
            return dataRead;
        }

        /// <summary>
        /// Deletes the file in this conversation's directory. DeleteFileCommand throws for any
        /// directory other than Log.
        /// </summary>
        private bool DeleteLogFile(string filename)
        {
            Logger.Info("Deleting file {0}.", filename);
            this.IssueCommand(new DeleteFileCommand(mDirectory, filename));
            this.WaitForResponse(READ_TIMEOUT);
            DeleteFileResponse dfr = Response as DeleteFileResponse;

            if (dfr == null)
            {
                Logger.Warn("DeleteFile: No Response");
                return false;
            }
            if (dfr.Status != DeviceConstants.RESPONSE_STATUS.OK)
            {
                Logger.Warn("DeleteFile: Failed to delete file. (Response Status: 0x{0})", ((int)dfr.Status).ToString("X2"));
                return false;
            }

            return true;

        }
    }
}
