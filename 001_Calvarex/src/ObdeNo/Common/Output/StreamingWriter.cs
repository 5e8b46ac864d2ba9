using System;
using System.IO;
using System.Text;

namespace Calvarex.ObdeNo.Common.Output
{
    /// <summary>
    /// Base class for creating output writers that write to streams
    /// </summary>
    public abstract class StreamingWriter : WriterBase, IDisposable
    {
        /// <summary>
        /// Override this to change the text encoding used by the stream writer.
        /// </summary>
        protected virtual System.Text.Encoding PreferredEncoding => System.Text.Encoding.UTF8;

        private StreamWriter mStreamWriter;
        private BinaryWriter mBinaryWriter;
        private Stream mStream;

        public override bool SupportsStreaming => true;

        /// <summary>
        /// StreamWriter is automatically created the first time this is accessed
        /// </summary>
        protected StreamWriter StreamWriter
        {
            get
            {
                if (mBinaryWriter != null)
                    throw new InvalidOperationException("Only one type of stream may be used by a writer subclass.");

                // Created lazily with the subclass's encoding; PreferredEncoding must not change
                // after the first access.
                return mStreamWriter ?? (mStreamWriter = new StreamWriter(mStream, PreferredEncoding));
            }
        }

        /// <summary>
        /// BinaryWriter is automatically created the first time this is accessed
        /// </summary>
        protected BinaryWriter BinaryWriter
        {
            get
            {
                // A subclass can use only one of the text or binary writers, because both would
                // buffer to the same stream independently.
                if (mStreamWriter != null)
                    throw new InvalidOperationException("Only one type of stream may be used by a writer subclass.");

                return mBinaryWriter ?? (mBinaryWriter = new BinaryWriter(mStream, PreferredEncoding));
            }

        }

        /// <summary>
        /// Sets up the writer with a stream
        /// </summary>
        /// <param name="stream"></param>
        public override void InitStream(Stream stream)
        {
            // Only stores the stream; the writers are created on first use, so subclasses can
            // override PreferredEncoding.
            mStream = stream;
        }

        /// <summary>
        /// Called after all the writes are done to close the stream writer
        /// </summary>
        public virtual void Close()
        {
            // Closing the writer also closes the underlying stream. Fields are nulled so that
            // calling Close again does nothing.
            if (mStreamWriter != null)
            {
                mStreamWriter.Close();
                mStreamWriter = null;
            }
            if (mBinaryWriter != null)
            {
                mBinaryWriter.Close();
                mBinaryWriter = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
