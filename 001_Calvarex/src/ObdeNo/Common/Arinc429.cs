namespace Calvarex.ObdeNo.Common
{
    using System.IO;

    public class Arinc429 : ION100Log
    {
        public const int PAYLOAD_SIZE = 5;

        public byte channel;
        public int label;
        public byte[] payload;

        /// <summary>
        /// do nothing constructor for serialization
        /// </summary>
        public Arinc429()
        { }

        /// <summary>
        /// Create an arinc 429 record from a prepared binary reader
        /// </summary>
        /// <param name="reader">The binary reader preset to the position in the byte array for the ARINC 429 record</param>
        public Arinc429(BinaryReader reader)
            : base(reader)
        {
            // Field order must match Write: channel byte, four-byte label, then the five payload
            // bytes.
            this.channel = reader.ReadByte();
            this.label = reader.ReadInt32();

            // The payload is a fixed five bytes with no length prefix in the stream.
            this.payload = new byte[PAYLOAD_SIZE];
            for (int i = 0; i < this.payload.Length; i++)
            {
                this.payload[i] = reader.ReadByte();
            }
        }

        /// <summary>
        /// Write refuses any payload whose length is not 5, so a record written here is always read
        /// back by the constructor, which reads exactly PAYLOAD_SIZE bytes.
        /// </summary>
        internal override void Write(System.IO.BinaryWriter writer)
        {
            if (this.payload.Length != PAYLOAD_SIZE)
            {
                throw new System.Exception("ARINC429 payloads must be 5 bytes long.");
            }

            base.Write(writer);
            writer.Write(this.channel);
            writer.Write(this.label);
            writer.Write(this.payload);
        }
    }
}
