/*
 * Polls the serial ports on a one-shot timer. Each port that is new, or whose connection is no
 * longer open and readable, is opened at slow USB speed. A connection that answers QueryTarget is
 * passed to the callback. Ports marked by AddToManuallyDisconnectedList are skipped until they
 * vanish from the port list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Calvarex.Common.Utilities;
using ObdeNoConnection = Calvarex.Common.ObdeNo.ObdeNoConnection;
using ObdeNoUSBSpeed = Calvarex.Common.DeviceAPI.DeviceConstants.USBSpeed;

namespace Calvarex.ObdeNo.Win.Serial
{
	/// <summary>
	/// Watches the USB serial ports (ttyUSB/ttyACM on Linux, COM ports on Windows) and hands on
	/// each unit that identifies itself on a newly seen port. A port whose unit was disconnected
	/// by hand is left alone until it goes away.
	/// </summary>
	public class FTDISerialListener
	{
		private const int POLL_MS = 2000;

		private readonly Action<ObdeNoConnection> mNewConnection;
		private readonly Dictionary<string, FTDIIONodeConnection> mConnections = new Dictionary<string, FTDIIONodeConnection>();
		private readonly HashSet<string> mManuallyDisconnected = new HashSet<string>();
		private Timer mTimer;

		public FTDISerialListener(Action<ObdeNoConnection> newConnection)
		{
			mNewConnection = newConnection;
		}

		/// <summary>
		/// On Linux the FTDI driver is the kernel's ftdi_sio.
		/// </summary>
		public bool DriverInstalled
		{
			// Always true off Unix; on Unix it checks sysfs for the ftdi_sio driver.
			get { return Environment.OSVersion.Platform != PlatformID.Unix || Directory.Exists("/sys/bus/usb-serial/drivers/ftdi_sio"); }
		}

		public void Start()
		{
			// Due time 0 with period Infinite fires once at once; Poll rearms it, so polls never
			// overlap.
			mTimer = new Timer(o => Poll(), null, 0, Timeout.Infinite);
		}

		public void Stop()
		{
			if (mTimer != null)
			{
				mTimer.Dispose();
				mTimer = null;
			}
		}

		public void AddToManuallyDisconnectedList(FTDIIONodeConnection connection)
		{
			lock (mManuallyDisconnected)
			{
				mManuallyDisconnected.Add(connection.PortName);
			}
		}

		private static IEnumerable<string> UnitPorts()
		{
			// On Unix only ttyUSB and ttyACM names count; elsewhere every port is tried.
			return SerialPort.GetPortNames().Where(p => Environment.OSVersion.Platform != PlatformID.Unix || p.Contains("ttyUSB") || p.Contains("ttyACM"));
		}

		private void Poll()
		{
			try
			{
				var ports = UnitPorts().ToList();
				lock (mManuallyDisconnected)
				{
					// Forgets ports that are gone, so a unit plugged back in on that port is
					// connected again.
					mManuallyDisconnected.IntersectWith(ports);
				}
				foreach (string port in ports)
				{
					FTDIIONodeConnection existing;
					if ((mConnections.TryGetValue(port, out existing) && existing.IsOpen && existing.Stream.CanRead) || mManuallyDisconnected.Contains(port))
					{
						continue;
					}
					// Drops a stale entry before the port is probed again.
					mConnections.Remove(port);
					Connect(port);
				}
			}
			catch (Exception e)
			{
				Logger.ErrorEx("Polling the USB ports failed.", e);
			}
			// After Stop has cleared mTimer, the timer is not rearmed.
			mTimer?.Change(POLL_MS, Timeout.Infinite);
		}

		private void Connect(string port)
		{
			FTDISerialStream stream = null;
			try
			{
				stream = new FTDISerialStream(port, ObdeNoUSBSpeed.Slow);
				var connection = new FTDIIONodeConnection(stream);
				if (connection.QueryTarget())
				{
					mConnections[port] = connection;
					mNewConnection(connection);
					return;
				}
			}
			catch (Exception e)
			{
				Logger.Debug("No ObdeNo on {0}: {1}", port, e.Message);
			}
			// Reached when QueryTarget fails or anything throws; the probe's stream is released.
			stream?.Dispose();
		}
	}
}
