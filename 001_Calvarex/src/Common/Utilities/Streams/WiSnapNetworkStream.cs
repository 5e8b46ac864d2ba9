/*
 * Wraps a socket as a NetworkStream for a serial link over Wi-Fi, tagging itself as Serial with
 * 5-second read and write timeouts. Reads pass each received chunk to registered callbacks on pool
 * threads. Writes are spaced at least 100 ms apart when IsS100 is set. Close raises Disconnected
 * and then drops the ViewModel reference.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Calvarex.Common.Utilities;
using Calvarex.Common.DeviceAPI;
using System.Collections.Generic;
using Calvarex.Common.ViewModels;

namespace Calvarex.Common.Utilities.Streams
{
    public class WiSnapNetworkStream : NetworkStream, IDeviceStream
    {

        public bool IsS100 { get; set; }

        public DeviceViewModel ViewModel { get; set; }

        const int S100_WRITE_DELAY = 100;
        const int S100_READ_DELAY = 100;

        int WriteDelayMS
        {
            get { return IsS100 ? S100_WRITE_DELAY : 0; }
        }

        public string SSID { get; protected set; }

        public delegate void DisconnectedDelegate(WiSnapNetworkStream stream);
        public event DisconnectedDelegate Disconnected;

        readonly List<ReadDelegate> mReadCallbacks = new List<ReadDelegate>();
        DateTime lastWrite;

        public WiSnapNetworkStream(Socket socket, string ssid) : base(socket)
        {
            Initialize();
            SSID = ssid;
        }

        void Initialize()
        {
            // The connectionName is empty, so this stream reports an empty reopen name rather than
            // the default text.
            StreamExtender.SetDescription(this, DeviceConstants.ConnectionMethod.Serial, "WiSnap serial over wifi connection", "");

            int timeout = 5000;
            ReadTimeout = timeout;
            WriteTimeout = timeout;
        }

        /// <summary>
        /// Callbacks stay registered for the stream's lifetime, and every later Read invokes each
        /// of them.
        /// </summary>
        public void RegisterReadCallback(ReadDelegate callback)
        {
            mReadCallbacks.Add(callback);
        }


        public override int Read(byte[] buffer, int offset, int size)
        {
            int retVal = 0;

            try
            {
                retVal = base.Read(buffer, offset, size);
            }
            catch (Exception ex)
            {
                // The SocketException may be thrown directly or wrapped, since NetworkStream wraps
                // socket errors in IOException, so the innermost exception is checked too.
                var sex = (ex as SocketException) ?? (ex.GetBaseException() as SocketException);

                if (sex != null && sex.SocketErrorCode == SocketError.WouldBlock)
                {
                    Logger.Warn("Tried to read from WiSnap, but there was no data available.");
                    // A would-block read returns 0, which Stream callers usually take as end of
                    // stream. The callbacks still run, each receiving an empty array.
                    retVal = 0;
                }
                else
                {
                    Logger.Error("WiSnap read failed.");
                    Logger.DebugEx("Exception:", ex);
                    throw;
                }
            }

            // Each callback gets a copy of just the bytes read, on a pool thread, so the caller
            // may reuse the buffer while callbacks are still running.
            var data = new byte[retVal];
            Array.Copy(buffer, offset, data, 0, retVal);
            foreach (var rc in mReadCallbacks)
            {
                Task.Run(() => rc(data));
            }

            return retVal;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // lastWrite starts at DateTime.MinValue, so the first write never waits. Otherwise the
            // rest of the gap is slept: 30 ms after the last write, it waits 70 ms.
            if (DateTime.Now.CompareTo(lastWrite.AddMilliseconds(WriteDelayMS)) < 0)
            {
                Task.Delay(WriteDelayMS - DateTime.Now.Subtract(lastWrite).Milliseconds).Wait();
            }

            // Stamped before the write, so a failed write still delays the next one.
            lastWrite = DateTime.Now;

            try
            {
                base.Write(buffer, offset, count);
            }
            catch (Exception ex)
            {
                Logger.Error("WiSnap Write failed.");
                Logger.DebugEx("Exception:", ex);
                throw;
            }
        }

        public override void Close()
        {
            base.Close();
            // Raised after the socket is closed, so handlers must not use the stream for I/O.
            if (Disconnected != null)
            {
                Disconnected(this);
            }
            ViewModel = null;
        }

        public void Disconnect()
        {
            Close();
        }
    }
}
