/*
 * Defines a variable-length port data record and a plain class of integer counters; PortDataEntry
 * reads and writes a one-byte length, then that many bytes, after the shared header.
 */
namespace Calvarex.ObdeNo.Common
{
    using System.IO;

    public class PortDataEntry : ION100Log
    {
        public byte[] data;
        public byte length;

        internal PortDataEntry() { }

        internal PortDataEntry(short logtype, BinaryReader reader)
            : base(reader)
        {
            // This is set after base(reader) has run, so the type passed by the caller is the one
            // the record keeps.
            this.logType = (IONODEMESSAGES) logtype;
            this.length = reader.ReadByte();
            this.data = reader.ReadBytes(this.length);
        }

        internal override void Write(System.IO.BinaryWriter writer)
        {
            base.Write(writer);
            // Write emits the stored length and then the whole array, so length must equal
            // data.Length for the record to read back.
            writer.Write(this.length);
            writer.Write(this.data);
        }
    }

    public class IONStats
    {
        public int start_t;
        public int end_t;
        public int analogditial;
        public int gps;
        public int accel20hz;
        public int accel10hz;
        public int accel2hz;
        public int accelbump;
        public int accelfreefall;
        public int attitude;
        public int magnetometer;
        public int arc429tot;
        public int arc429ch1;
        public int arc429ch2;
        public int arc717;
        public int pressure;
        public int pitot;
        public int garbage_;
    }
}
