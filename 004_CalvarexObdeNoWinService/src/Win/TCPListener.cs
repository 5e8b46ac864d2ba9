using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using ObdeNoConnection = Calvarex.Common.ObdeNo.ObdeNoConnection;

namespace Calvarex.ObdeNo.Win
{
	/// <summary>
	/// Listens for units connecting over WiFi. Each unit that connects is identified on its own
	/// thread and handed on; a port that cannot be opened raises ListenFailed.
	/// </summary>
	public class TCPListener
	{
		private readonly Action<ObdeNoConnection> mNewConnection;
		private TcpListener mListener;

		public event EventHandler ListenFailed;

		public TCPListener(Action<ObdeNoConnection> newConnection, int port)
		{
			mNewConnection = newConnection;
			Port = port;
		}

		public int Port { get; private set; }

		public void Start()
		{
			try
			{
				mListener = new TcpListener(IPAddress.Any, Port);
				mListener.Start();
			}
			catch (SocketException e)
			{
				Logger.ErrorEx("Cannot listen for ObdeNo units on port {0}.", e, Port);
				ListenFailed?.Invoke(this, EventArgs.Empty);
				return;
			}
			Logger.Info("Listening for ObdeNo units on port {0}.", Port);
			mListener.BeginAcceptTcpClient(Accepted, mListener);
		}

		public void Stop()
		{
			if (mListener != null)
			{
				mListener.Stop();
				mListener = null;
			}
		}

		private void Accepted(IAsyncResult result)
		{
			TcpListener listener = (TcpListener)result.AsyncState;
			TcpClient client;
			try
			{
				client = listener.EndAcceptTcpClient(result);
				listener.BeginAcceptTcpClient(Accepted, listener);
			}
			catch (Exception)
			{
				// Stopped.
				return;
			}
			new Thread(() => Identify(client)) { IsBackground = true }.Start();
		}

		private void Identify(TcpClient client)
		{
			try
			{
				var stream = new UnitStream(client.Client);
				stream.SetDescription(DeviceConstants.ConnectionMethod.WiFi, "WiFi " + client.Client.RemoteEndPoint);
				var connection = new ObdeNoConnection(stream);
				if (connection.QueryTarget())
				{
					stream.Closed += () => connection.IsOpen = false;
					mNewConnection(connection);
					return;
				}
				Logger.Warn("A WiFi client on port {0} did not identify as an ObdeNo.", Port);
			}
			catch (Exception e)
			{
				Logger.ErrorEx("Identifying a WiFi ObdeNo failed.", e);
			}
			client.Close();
		}
	}

	/// <summary>
	/// A unit's socket stream that reports the unit closing its end, so the connection can be
	/// marked closed (conversations take an empty read for "nothing yet").
	/// </summary>
	class UnitStream : NetworkStream
	{
		private bool mClosed;

		public event Action Closed;

		public UnitStream(Socket socket) : base(socket, true)
		{
		}

		public override int Read(byte[] buffer, int offset, int size)
		{
			int read = base.Read(buffer, offset, size);
			if (read == 0 && size > 0 && !mClosed)
			{
				mClosed = true;
				Closed?.Invoke();
			}
			return read;
		}
	}
}
