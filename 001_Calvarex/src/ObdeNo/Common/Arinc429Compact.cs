namespace Calvarex.ObdeNo.Common
{
    using System;
    using System.IO;

    /// <summary>
    /// Always carries four payload slots on disk whatever count says, so each record has a fixed
    /// size.
    /// </summary>
    public class Arinc429Compact : ION100Log
    {
        public static int PAYLOAD_SIZE = 4;

        public byte channel;
        public byte count;

        public uint[] payloads = new uint[4];
        public Int64[] timestamps= new Int64[4];
        public Int64[] timestamps_ms = new Int64[4];

        /// <summary>
        /// do nothing constructor for serialization
        /// </summary>
        public Arinc429Compact()
        { }

        /// <summary>
        /// Create an arinc 429 record from a prepared binary reader
        /// </summary>
        /// <param name="reader">The binary reader preset to the position in the byte array for the ARINC 429 record</param>
        public Arinc429Compact(BinaryReader reader)
            : base(reader)
        {
            this.channel = reader.ReadByte();
            // count is stored but never limits the loop; all four slots are read even when fewer
            // are used.
            this.count = reader.ReadByte(); // Max of x4
            long offset;
            for (int i = 0; i < 4; i++)
            {
                this.payloads[i] = reader.ReadUInt32();
                this.timestamps[i] = reader.ReadInt64();
                this.timestamps_ms[i] = reader.ReadInt64();
                // offset is normFrt minus the slot timestamp, so a positive value means the slot
                // came before the record; for example 25000 minus 12000 gives 13000 and triggers
                // the first warning.
                offset = normFrt - timestamps[i];
                // Mismatches only produce warnings; the record is still built.
                if (offset > 10000)
                {
                    Logger.Warn("ARINC 429 FRT {0} is {1} ms different from the ObdeNo log FRT.", i + 1, offset);
                }
                else if (offset < 0)
                {
                    Logger.Warn("ARINC 429 FRT {0} is recorded as occurring after the ObdeNo log FRT", i + 1);
                }
            }
        }

        /// <summary>
        /// Writes all four slots unconditionally, so the arrays must hold four entries each or
        /// indexing throws.
        /// </summary>
        internal override void Write(System.IO.BinaryWriter writer)
        {
            // This assumes we're going to be writing the maximum # of payloads
            base.Write(writer);
            writer.Write(this.channel);
            writer.Write(this.count);
            for (int i = 0; i < 4; i++)
            {
                writer.Write(this.payloads[i]);
                writer.Write(this.timestamps[i]);
                writer.Write(this.timestamps_ms[i]);
            }
        }
    }
}
