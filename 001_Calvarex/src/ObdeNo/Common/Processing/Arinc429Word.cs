using System;

namespace Calvarex.ObdeNo.Common.Processing
{
	/// <summary>
	/// One 32-bit ARINC 429 word as recorded: Payload[0] holds bits 32-25 (parity, SSM, sign and
	/// the top of the data field), Payload[3] the label in transmission order. Channel 1 is bus A,
	/// 2 is bus B.
	/// </summary>
	public class Arinc429Word
	{
		public long Timestamp { get; set; }
		public int Channel { get; private set; }
		public byte[] Payload { get; private set; }

		public Arinc429Word(long timestamp, int channel, uint word)
			: this(timestamp, channel, new byte[] { (byte)(word >> 24), (byte)(word >> 16), (byte)(word >> 8), (byte)word })
		{
		}

		public Arinc429Word(long timestamp, int channel, byte[] payload)
		{
			Timestamp = timestamp;
			Channel = channel;
			Payload = new byte[] { payload[0], payload[1], payload[2], payload[3] };
		}

		private uint Word
		{
			get { return ((uint)Payload[0] << 24) | ((uint)Payload[1] << 16) | ((uint)Payload[2] << 8) | Payload[3]; }
		}

		public int Label { get { return Arinc429Mangler.Reverse(Payload[3]); } }

		/// <summary>
		/// The label as its usual three octal digits, for example "203".
		/// </summary>
		public string LabelString { get { return Convert.ToString(Label, 8).PadLeft(3, '0'); } }

		public int SDI { get { return (int)(Word >> 8) & 0x3; } }

		public int SSM { get { return (int)(Word >> 29) & 0x3; } }

		public int Parity { get { return (int)(Word >> 31); } }

		public bool StatusOK { get { return Arinc429Mangler.Normal(Payload[0]); } }

		private bool SignBit { get { return ((Word >> 28) & 1) == 1; } }

		/// <summary>
		/// The top "bits" bits of the data field (bits 28-11); a set sign bit makes a signed value
		/// negative in two's complement.
		/// </summary>
		public int GetBNRValue(int bits, bool signed)
		{
			int value = (int)((Word >> 10) & 0x3FFFF) >> (18 - bits);
			if (signed && SignBit)
			{
				value -= 1 << bits;
			}
			return value;
		}

		/// <summary>
		/// The top "bits" bits of bits 29-11 as decimal digits, four bits each from the lowest;
		/// SSM 3 marks a signed value as negative.
		/// </summary>
		public int GetBCDValue(int bits, bool signed)
		{
			int field = (int)((Word >> 10) & 0x7FFFF) >> (19 - bits);
			int value = 0;
			for (int digit = 1; field > 0; digit *= 10, field >>= 4)
			{
				value += (field & 0xF) * digit;
			}
			return signed && SSM == 3 ? -value : value;
		}

		public double getDiscreteValue(uint mask, int shift)
		{
			return (Word & mask) >> shift;
		}
	}
}
