/*
 * Base class for mock devices that speak a framed binary protocol over a Stream. Write appends
 * bytes to inputBuffer and extracts every complete frame. Each frame that is not an Ack or Nak is
 * passed to the subclass's selectReply, and its single reply is queued for Read. Subclasses must
 * create inputBuffer, replyQueue and commandQueue in their constructors, because this class leaves
 * them null. Helper methods fill in the length and CRC fields of reply frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;
using Calvarex.Common.Utilities;



namespace Calvarex.Common.Testing
{
    public abstract class DeviceTestStream : Stream
    {
        public Dictionary<byte, List<byte>> SupportedCommands;

        public bool LimitCommandSet;

        protected List<byte> inputBuffer;
        protected Queue<byte[]> replyQueue;
        protected Queue<byte[]> commandQueue;

        /// <summary>
        /// A value of -1 means no wait: Read with an empty queue throws at once.
        /// </summary>
        protected int readTimeout = -1;

        /*****************************************************************
        * USER OVERRIDES
        ******************************************************************/
        protected abstract byte[] selectReply(byte[] command);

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
            get { throw new System.NotImplementedException(); }
        }

        public override long Position
        {
            get { throw new System.NotImplementedException(); }
            set { throw new System.NotImplementedException(); }
        }

        public override void Flush()
        {
            throw new System.NotImplementedException();
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new System.NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// When no reply is queued, it spins for readTimeout milliseconds and then throws anyway,
        /// so a reply can only appear in that time if another thread writes. A queued reply is
        /// returned whole in one call, truncated to count.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (replyQueue.Count == 0)
            {
                if (readTimeout == -1)
                    throw new System.TimeoutException("Test stream has no reply");

                DateTime endTime = DateTime.UtcNow;

                do
                {
                    /* Wait until timeout time passes */
                } while (DateTime.UtcNow < endTime.AddMilliseconds(readTimeout));

                throw new System.TimeoutException("Test stream has no reply");
            }

            byte[] nextReply = replyQueue.Dequeue();
            int amountToCopy = (nextReply.Length < count) ? nextReply.Length : count;
            Array.Copy(nextReply, 0, buffer, offset, amountToCopy);
            return amountToCopy;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] command = new byte[count];

            Array.Copy(buffer, offset, command, 0, count);
            commandQueue.Enqueue(command);
            this.HandleBytes(command);
        }

        /// <summary>
        /// Several frames may arrive in one write, and a frame may be split across writes;
        /// unfinished bytes stay in inputBuffer for the next call. RemoveRange also discards any
        /// bytes before the frame's start.
        /// </summary>
        private void HandleBytes(byte[] receivedBytes)
        {
            inputBuffer.AddRange(receivedBytes);
            int index, length;

            while (MessageExists(out index, out length))
            {
                byte[] commandBytes = inputBuffer.GetRange(index, length).ToArray();

                if ((commandBytes[0] != (byte)MessageType.Ack) && (commandBytes[0] != (byte)MessageType.Nak))
                    replyQueue.Enqueue(selectReply(commandBytes));

                inputBuffer.RemoveRange(0, index + length);
            }
        }

        /// <summary>
        /// Frame layout is a type byte, two bytes of class and command, a big-endian payload length
        /// at bytes 3-4, the payload, then two CRC bytes. The scan needs at least six buffered
        /// bytes and returns the first type byte whose whole frame is present. For example, length
        /// bytes 00 03 give a length of 10, so it succeeds once ten bytes from index are buffered.
        /// </summary>
        public bool MessageExists(out int index, out int length)
        {
            index = length = 0;

            for (int i = 0; i < inputBuffer.Count - 5; i++)
            {
                byte messageType = inputBuffer[i];
                if (messageType == (byte)MessageType.Command ||
                    messageType == (byte)MessageType.Query ||
                    messageType == (byte)MessageType.Ack ||
                    messageType == (byte)MessageType.Nak)
                {
                    int messageLen = ((int)inputBuffer[i + 3] << 8) + (int)inputBuffer[i + 4];

                    index = i;
                    length = messageLen + 5 + 2;          // +2 for checksum bytes

                    if (inputBuffer.Count >= index + length)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Computes the CRC over all but the last two bytes and stores it big-endian in those two
        /// bytes; the array is changed in place and returned.
        /// </summary>
        protected byte[] AddCRC(byte[] reply)
        {
            int crc = Util.getCrc(reply, reply.Length - 2);
            reply[reply.Length - 2] = (byte)(crc >> 8);
            reply[reply.Length - 1] = (byte)(crc);
            return reply;
        }

        /// <summary>
        /// Payload length is the total size minus the five header bytes and two CRC bytes; for
        /// example, 12 bytes gives 00 05 at bytes 3-4.
        /// </summary>
        protected byte[] AddLength(byte[] reply)
        {
            int messageLength = reply.Length - 5 - 2;
            reply[3] = (byte)(messageLength >> 8);
            reply[4] = (byte)(messageLength);
            return reply;
        }

        /// <summary>
        /// Copies class and command from the request into the NAK template, sets byte 5 to 4, and
        /// writes the CRC at fixed offsets 6-7, which are the CRC slot only when the template is
        /// eight bytes long.
        /// </summary>
        protected byte[] buildNAK(byte[] command)
        {
            byte[] reply = TestDeviceReplies.NAK;
            reply[1] = command[1];
            reply[2] = command[2];
            reply[5] = 4;
            int crc = Util.getCrc(reply, reply.Length - 2);
            reply[6] = (byte)(crc >> 8);
            reply[7] = (byte)(crc);
            return reply;
        }
    }
}
