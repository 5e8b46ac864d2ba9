/*
 * Exposes a serial port as a non-seekable Stream for a unit connection. The port opens in the
 * constructor with no parity, 8 data bits and one stop bit. Read and Write pass straight to the
 * port, and disposing the port closes it.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using ObdeNoUSBSpeed = Calvarex.Common.DeviceAPI.DeviceConstants.USBSpeed;

namespace Calvarex.ObdeNo.Win.Serial
{
	/// <summary>
	/// A USB unit's serial port (FTDI USB-serial, seen here through System.IO.Ports). Reads are
	/// polled: Read returns 0 when nothing has arrived, and the conversation's own wait times out.
	/// </summary>
	public class FTDISerialStream : Stream
	{
		private readonly SerialPort mPort;

		public FTDISerialStream(string portName, ObdeNoUSBSpeed speed)
		{
			// The baud rate is the numeric value of the USBSpeed member.
			mPort = new SerialPort(portName, (int)speed, Parity.None, 8, StopBits.One);
			mPort.Open();
			Speed = speed;
			PortName = portName;
			this.SetDescription(DeviceConstants.ConnectionMethod.USB, "USB " + portName, portName);
		}

		public ObdeNoUSBSpeed Speed { get; private set; }

		public string PortName { get; private set; }

		public override int Read(byte[] buffer, int offset, int count)
		{
			// An empty buffer yields 0 after a 1 ms sleep rather than blocking. Here 0 means
			// "nothing yet", not end of stream, and the sleep keeps polling loops from spinning.
			if (mPort.BytesToRead == 0)
			{
				Thread.Sleep(1);
				return 0;
			}
			// Asking for no more than is buffered keeps the port read from waiting. For example,
			// with count 64 and 10 bytes buffered, it reads 10.
			return mPort.Read(buffer, offset, Math.Min(count, mPort.BytesToRead));
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			mPort.Write(buffer, offset, count);
		}

		public override void WriteByte(byte value)
		{
			Write(new[] { value }, 0, 1);
		}

		/// <summary>
		/// Once the port is disposed it is closed, so both of these report false.
		/// </summary>
		public override bool CanRead { get { return mPort.IsOpen; } }
		public override bool CanWrite { get { return mPort.IsOpen; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanTimeout { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		/// <summary>
		/// Flush has nothing to do, because Write hands bytes straight to the port.
		/// </summary>
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				mPort.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
