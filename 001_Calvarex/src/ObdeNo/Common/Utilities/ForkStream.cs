using System;
using System.IO;

namespace Calvarex.ObdeNo.Common.Utilities
{
    /// <summary>
    /// Useful for writing to a stream while retaining a copy of that data. The two streams can be anything - the most useful is another STREAM object (like
    /// a file or memory stream.)
    /// </summary>
    public class ForkStream : Stream
    {
        Stream originalStream;
        MemoryStream forkedStream;

        public MemoryStream StreamCopy
        {
            get
            {
                return forkedStream;
            }
        }

        public ForkStream(Stream stream)
        {
            originalStream = stream;
            forkedStream = new MemoryStream();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            originalStream.Write(buffer, offset, count);
            forkedStream.Write(buffer, offset, count);
        }

        public override bool CanRead
        {
            get { return false; }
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
            // Reports the copy's length; the wrapped stream's length may differ if it already held
            // data.
            get { return forkedStream.Length; }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override void Flush()
        {
            // Flushing does not close either stream; the wrapped stream stays owned by the caller.
            originalStream.Flush();
            forkedStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        // Closing the fork closes the stream it writes through, as the writers close their stream.
        protected override void Dispose(bool disposing)
        {
            if (disposing) originalStream.Dispose();
            base.Dispose(disposing);
        }
    }
}
