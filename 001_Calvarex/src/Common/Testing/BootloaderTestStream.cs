/*
 * Mocks a SkyNode bootloader over a Stream so that firmware-upload code can be tested without
 * hardware. Each Write hands the written bytes to the current reply delegate, which queues text
 * replies and returns the delegate to use for the next write, forming a state machine. The states
 * are: idle until '=' arrives, then a quiet period timed by a timer, then one hex record per write
 * until an end-of-file record arrives. The timer's Elapsed handler also queues a reply and
 * switches the state, so replyQueue is filled both from Write and from the timer thread. Read
 * hands back one queued reply per call, and the string fields keep transcripts of the traffic for
 * assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;
using Calvarex.Common.Utilities;


namespace Calvarex.Common.Testing
{
    class BootloaderTestStream : Stream
    {
        private const int BUFFER_SIZE = 64;
        /// <summary>
        /// Any written chunk that contains this byte moves the idle mock into its waiting period.
        /// </summary>
        private const byte TRIGGER_KEY = (byte)'=';
        private const string waitReply = "\r\nWait";
        private const string loadReply = "\r\n\nLoad";
        private const string noColonReply = "\r\nNo:";
        private const string checksumErrorReply = "\r\nChksmErr";
        private const string overlapErrorReply = "\r\nOverlap";
        private const string okReply = "\r\nOk (230838 remaining)";

        /// <summary>
        /// These are the standard software flow-control bytes; every record is answered with XOFF
        /// first and XON after its echo.
        /// </summary>
        private const byte XON = 0x11;
        private const byte XOFF = 0x13;
        public Queue<byte[]> replyQueue;

        public String ReceivedString;
        public String ReplyString;
        public String FileString;

        private System.Timers.Timer timer;

        private bool waitingPeriodDone;

        /// <summary>
        /// The delegate type returns its own type, so each state handler names the handler to use
        /// for the next write.
        /// </summary>
        private delegate replyDelegate replyDelegate(byte[] command);

        private replyDelegate selectReply;

        private int readTimeout;

        public BootloaderTestStream()
        {
            ReceivedString = "";
            ReplyString = "";
            replyQueue = new Queue<byte[]>();
            this.SetDescription(DeviceConstants.ConnectionMethod.USB, "Test stream - SkyNode Bootloader mock", "mock bootloader");

            timer = new System.Timers.Timer(500);
            timer.Elapsed += new ElapsedEventHandler(setWaitingPeriodDone);
            selectReply = new replyDelegate(waitForInput);
        }

        /// <summary>
        /// Idle state: on the trigger byte it queues the wait reply and starts a one-shot 500 ms
        /// timer; any other input is ignored and no reply is queued.
        /// </summary>
        private replyDelegate waitForInput(byte[] command)
        {
            if (command.Contains(TRIGGER_KEY))
            {
                ReplyString += waitReply;
                replyQueue.Enqueue(Encoding.UTF8.GetBytes(waitReply));
                timer.AutoReset = false;
                waitingPeriodDone = false;
                timer.Start();
                return new replyDelegate(waitForNoChar);
            }
            else
                return new replyDelegate(waitForInput);
        }

        /// <summary>
        /// Timer callback that ends the quiet period: it queues the load prompt and sets the state
        /// directly, because no write may arrive to advance it.
        /// </summary>
        private void setWaitingPeriodDone(object sender, EventArgs e)
        {
            ReplyString += loadReply;
            replyQueue.Enqueue(Encoding.UTF8.GetBytes(loadReply));
            selectReply = new replyDelegate(loadFirmwareFile);
            waitingPeriodDone = true;
        }

        /// <summary>
        /// While the timer is still running, every write restarts it, so the load prompt only comes
        /// after 500 ms with no input.
        /// </summary>
        private replyDelegate waitForNoChar(byte[] command)
        {
            if (waitingPeriodDone)
                return new replyDelegate(loadFirmwareFile);
            else
            {
                timer.Stop();
                timer.Interval = 500;
                timer.Start();
                return new replyDelegate(waitForNoChar);
            }
        }

        /// <summary>
        /// Handles one Intel HEX record per write. Queue order is XOFF, then any error text, then
        /// Ok plus XON on end-of-file, then the echoed record and XON. The checksum is read from
        /// the two characters before the last one, so a record must end with exactly one
        /// terminator. For ":00000001FF\n" (12 bytes), Substring(9, 2) gives "FF", and characters
        /// 7-8 give record type 01, the end-of-file type.
        /// </summary>
        private replyDelegate loadFirmwareFile(byte[] command)
        {
            bool hasColon = true;
            bool isEof = false;
            ReplyString += "\x13";
            replyQueue.Enqueue(new byte[1] { XOFF });
            if (command[0] != (byte)':' && command[0] != (byte)';')
            {
                ReplyString += noColonReply;
                replyQueue.Enqueue(Encoding.UTF8.GetBytes(noColonReply));
                hasColon = false;
            }
            string commandStr = Encoding.ASCII.GetString(command);
            byte caculatedChksm = FirmwareFileHandler.CalcHexChecksum(commandStr);
            byte commadnChksum = Convert.ToByte(commandStr.Substring(command.Length - 3, 2), 16);

            // Lines that start with ';' pass the colon test above and are exempt from this
            // checksum test.
            if ((caculatedChksm != commadnChksum) && (command[0] != (byte)';'))
            {
                ReplyString += checksumErrorReply;
                replyQueue.Enqueue(Encoding.UTF8.GetBytes(checksumErrorReply));
                hasColon = false;
            }
            if (Convert.ToByte(commandStr.Substring(7, 2), 16) == 0x01)
            {
                ReplyString += okReply;
                replyQueue.Enqueue(Encoding.UTF8.GetBytes(okReply));
                replyQueue.Enqueue(new byte[1] { XON });
                isEof = true;
            }
            ReplyString += Encoding.UTF8.GetString(command) + "\x11";
            FileString += Encoding.UTF8.GetString(command);
            replyQueue.Enqueue(command);
            replyQueue.Enqueue(new byte[1] { XON });
            // Any error sends the mock back to idle, so the host must send the trigger again;
            // end-of-file wins only when no error occurred.
            if (hasColon == false)
                return new replyDelegate(waitForInput);

            else if (isEof == true)

                return new replyDelegate(updateCompleted);

            return new replyDelegate(loadFirmwareFile);
        }

        /// <summary>
        /// Terminal state: further writes are still recorded in ReceivedString but produce no
        /// replies.
        /// </summary>
        private replyDelegate updateCompleted(byte[] command)
        {
            return new replyDelegate(updateCompleted);
        }

        /// <summary>
        /// Returns 0 instead of blocking or timing out when nothing is queued. Each call dequeues
        /// one whole reply, so bytes beyond count are dropped with it.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (replyQueue.Count == 0)
                return 0;

            byte[] nextReply = replyQueue.Dequeue();
            int amountToCopy = (nextReply.Length < count) ? nextReply.Length : count;
            Array.Copy(nextReply, 0, buffer, offset, amountToCopy);
            return amountToCopy;
        }

        /// <summary>
        /// Replies are computed synchronously here, so they can be read as soon as Write returns;
        /// the exception is the load prompt, which waits on the timer.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] command = new byte[count];
            Array.Copy(buffer, offset, command, 0, count);
            ReceivedString += Encoding.UTF8.GetString(command);
            selectReply = selectReply(command);
        }

        public override int ReadTimeout
        {
            get { return readTimeout; }
            set { readTimeout = value; }
        }

        public override int WriteTimeout
        {
            get;
            set;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { throw new NotImplementedException(); }
        }

        public override long Position
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public override void Flush()
        {
            throw new NotImplementedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }
    }
}
