namespace Calvarex.ObdeNo.Common
{
    using System.IO;

    /// <summary>
    /// ARINC 717 records are 37 bytes long.
    /// </summary>
    public class Arinc717 : ION100Log
    {
        public static int PAYLOAD_SIZE = 27;

        public int msgType;
        public byte[] data;

        /// <summary>
        /// Do nothing constructor for serialization
        /// </summary>
        public Arinc717()
        { }

        /// <summary>
        /// Create an arinc 717 record from a prepared binary reader
        /// </summary>
        /// <param name="reader">The binary reader preset to the position in the byte array for the ARINC 717 record</param>
        public Arinc717(BinaryReader reader)
            : base(reader)
        {
            // data must be allocated before the loop, since its length drives how many bytes are
            // read.
            data = new byte[PAYLOAD_SIZE];

            // msgType comes before the data bytes, the same order Write uses.
            this.msgType = reader.ReadInt32();
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = reader.ReadByte();
            }
        }

        internal override void Write(System.IO.BinaryWriter writer)
        {

            base.Write(writer);
            writer.Write(this.msgType);

            // Writes data.Length bytes, so a data array not holding PAYLOAD_SIZE bytes changes the
            // record size and the reader will misalign.
            for (int i = 0; i < this.data.Length; i++)
            {
                writer.Write(this.data[i]);
            }
        }

    }
}
