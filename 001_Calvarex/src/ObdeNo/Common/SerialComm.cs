/*
 * Wraps one serial port for a caller that implements ISerialBytesIn. Open sets up and opens the
 * port and then subscribes to its data and error events. Received bytes and error messages are
 * pushed back through that interface on the port's event thread. Close raises a flag that ends the
 * read loop before the port shuts. Write needs a port created by Open first.
 */
using System;
using System.Threading;
using System.IO.Ports;

namespace Calvarex.ObdeNo.Common
{
	//=================================================================
	//=================================================================
	//=================================================================
	public class SerialComm
	{
		private SerialPort serial_ = null;
        private ISerialBytesIn parent_ = null;
        /// <summary>
        /// Set only while Close waits, so that DataReceivedEvent stops reading before the port
        /// closes.
        /// </summary>
        private bool closePort_ = false;
        private string com_ = null;
       // Interface -----------
        public interface ISerialBytesIn
		{
			void Bytes4U(byte[] bytes);
			void Error(string error);
		}
		//==================================================================
		//==================================================================
		//==================================================================
		public SerialComm(ISerialBytesIn iparent, string com)
		{
			parent_ = iparent;
            com_ = com;
		}
		//==================================================================
		//==================================================================
		//==================================================================
		public bool Open(string comm, int baud)
		{
            com_ = comm;
			try
			{
				serial_ = new SerialPort(com_, baud, Parity.None, 8);
				serial_.RtsEnable = true;
                serial_.DtrEnable = true;
				// Raises the driver's input buffer to at least 20480 bytes; a larger existing size
				// is kept.
				if (serial_.ReadBufferSize < (20*1024))
				{
					serial_.ReadBufferSize = (20*1024);
				}
				serial_.Open();
				closePort_ = false;
				// Handlers are attached only after the port opens. On failure, the error is
				// logged, passed to Error, and the method returns false.
				if(serial_.IsOpen)
					RegisterDataReader(serial_);
				return true;
			}
			catch(Exception ex)
			{
				Logger.Error("SerialPort.Open("+com_+") " + ex);
				parent_.Error(ex.Message);
			}	
			return false;
		}
		//============================
		//============================
		//============================
		public bool Write(byte[] data)
		{
			// Returns false without reporting when the port is closed. A failed write is both
			// logged and passed to Error.
			if(!serial_.IsOpen)
				return false;
			
			try
			{
				serial_.Write(data, 0, data.Length);
				return true;
			}
			catch(Exception ex)
			{
				Logger.Error("SerialPort.Write() " + ex);
				parent_.Error(ex.Message);
			}
			return false;
		}
		//============================
		//============================
		//============================
		public void Close()
		{
			try
			{
				if(serial_.IsOpen)
				{
					// The 200 ms pause lets a running DataReceivedEvent see the flag and leave its
					// loop before the port closes.
					closePort_ = true;
					Thread.Sleep(200);
					serial_.Close();
					closePort_ = false;
				}
			}
			catch(Exception ex)
			{
				Logger.Error("SerialPort.Close() " + ex);
			}
		}
		//============================================
		//============================================
		//============================================
		private void RegisterDataReader(SerialPort sp)
		{
			try
			{
				sp.DataReceived += DataReceivedEvent;
				sp.ErrorReceived += ErrorEvent;
			}
			catch(System.IO.IOException ex)
			{
				Logger.Error("RegisterDataReader() " + ex );
				parent_.Error(ex.Message);
			}
			catch (System.TimeoutException ex)
			{
				Logger.Error("RegisterDataReader() Timeout " + ex);
				parent_.Error(ex.Message);
			}
			catch (System.InvalidOperationException ex)
			{
				Logger.Error("RegisterDataReader() InvalidOp " + ex);
				parent_.Error(ex.Message);
			}
			catch (System.Exception ex)
			{
				Logger.Error("RegisterDataReader() Generic Exception " + ex);
				parent_.Error(ex.Message);
			}
		}
    //============================================
    //============================================
    //============================================
    private void ErrorEvent(object serial, SerialErrorReceivedEventArgs args)
    {
        Logger.Error("SerialComm.ErrorEvent(): " + com_ + " " + args.EventType.ToString());

        // Port errors are only reported; the port stays open.
        parent_.Error(com_ + " reported \"" + args.EventType.ToString() + "\" (you may need to try your command again).");
    }

    //============================================
    //============================================
    //============================================
    private void DataReceivedEvent(object serial, SerialDataReceivedEventArgs e)
		{
			int dataPtr = 0;
			try
			{
                int val;
                // A new 102400-byte scratch buffer is made on each event, and only its filled part
                // is copied out.
                byte[] tempData = new byte[1024 * 100];
                // Reads one byte at a time until the queue is empty, including bytes that arrive
                // during the loop. It stops early once Close has begun.
                while (serial_.BytesToRead > 0)
				{
                    if (closePort_)
                        break;

                    val = serial_.ReadByte();

					if (val == -1 || closePort_)
                        break;
					
                    // If more than 102400 bytes arrive in one event, filling restarts at zero. The
                    // earlier bytes are overwritten, so only the later bytes are delivered.
                    if (dataPtr > (tempData.Length - 1))
					{
						Logger.Error("Garbage in, garbage out (dropping garbage on serial connection");
						dataPtr = 0;
					}
					tempData[dataPtr] = (byte)val;
					++dataPtr;
				}
				
                if (dataPtr > 0)
				{
					byte[] data = new byte[dataPtr];
					for (int i = 0; i < dataPtr; ++i)
						data[i] = tempData[i];
					// Delivered as one array sized to the bytes read; nothing is sent when no byte
					// was read.
					parent_.Bytes4U(data);
				}
			}
			catch (UnauthorizedAccessException ex)	// would be the same as Close
			{
				Logger.Error("SerialPort.DataReceivedEvent() " + ex);
				parent_.Error(ex.Message);
				// Any read failure closes the port, so receiving needs a new call to Open.
				Close();
			}
			catch(System.IO.IOException ex)	// would be the same as Close
			{
				Logger.Error("SerialPort.DataReceivedEvent() " + ex);
				parent_.Error(ex.Message);
				Close();
			}
			catch(Exception ex)
			{
				Logger.Error("SerialPort.DataReceivedEvent() " + ex);
				parent_.Error(ex.Message);
				Close();
			}
		}
		//============================================
		//============================================
		//============================================
		public static string[] FindComm()
		{
			try
			{
				SerialPort SerialPort = new SerialPort();	// to get around the fact that this is not a static SerialPort class
				return SerialPort.GetPortNames();			// have to do this or get runtime exception
			}
			catch(Exception ex)
			{
				Logger.Error("FindComm() " + ex);
				// Returns null, not an empty array, when the port names cannot be read.
				return null;
			}
		}
		} // CLASS
}
