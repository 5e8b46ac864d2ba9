using System;

namespace Calvarex.ObdeNo.Common
{
    public abstract class ObdeNoConvBase
    {
        private const int MEG = 1048576;

        /// <summary>
        /// This buffer is not reset here. end_ only returns to 0 when growth fails, and is
        /// otherwise left to ProcessMessages.
        /// </summary>
        protected byte[] inBuffer_ = new byte[MEG];               // Buffer for partial messages. Reset every ProcessBytes call
        protected int end_ = 0;               // End of filled inBuffer_

        const int HEADLEN = 5;        // The length of CD, ID, and Length fields, which is included in the data when asking for a file
        const int CRCLEN = 2;         // Length of the CRC field

        private const int MAXMEGS = 3;

        public void ProcessBytes(byte[] bytes)
        {
            if (bytes == null) { return; }

            // The buffer grows in 10 KB steps until the bytes fit. If it cannot grow far enough,
            // the copy loop overruns it, and the catch logs the error.
            while (inBuffer_.Length < end_ + bytes.Length)
            {
                int oldLength = inBuffer_.Length;
                ResizeBuffer();
                if (inBuffer_.Length <= oldLength) { break; }
            }

            try
            {
                for (int i = 0; i < bytes.Length; ++i)
                {
                    inBuffer_[end_] = bytes[i];
                    ++end_;
                }

                // Fewer than 5 bytes cannot hold a full header.
                if (end_ < HEADLEN) { return; }

                while (ProcessMessages()) ;
            }
            catch (Exception ex)
            {
                Logger.Error("ProcessBytes() " + ex);
            }
        }
        void ResizeBuffer()
        {
            try
            {
                // Growth stops at 3 MB. Beyond that, all buffered data is discarded.
                if (inBuffer_.Length < MAXMEGS * MEG)
                {
                    inBuffer_ = Util.Resize(inBuffer_, inBuffer_.Length + 10240);
                }
                else
                {
                    end_ = 0;
                    Logger.Error("ResizeBuffer() The buffer has grown too large, dropping data");
                }
            }
            catch (Exception)
            {
                end_ = 0;
                Logger.Error("Failed to allocate buffer for incoming data");
                try
                {
                    // If growth fails, the code falls back to a 50 KB buffer and drops the
                    // buffered data.
                    inBuffer_ = new byte[51200];
                }
                catch (Exception)
                {
                    Logger.Error("Unable to allocate working buffer");
                }
            }
        }
        abstract protected bool ProcessMessages();
    }
}
