using System.IO;
using Calvarex.Common.ObdeNo;
using Calvarex.Common.Utilities.Streams;
using Calvarex.Common.NewSkyNode;
using Calvarex.Common.SkyNode;
using Calvarex.Common.SkyNodePTT;
using Calvarex.Common.Utilities;
using Calvarex.Common.RC6000AS;

namespace Calvarex.Common.DeviceAPI
{
	/// <summary>
	/// Class to create ConnectionManager objects.
	/// </summary>
	public class ConnectionManagerFactory
	{
		#region Public Methods
		/// <summary>
		/// Factory method to read serial number and product type and open the appropriate ConnectionManager.
		/// </summary>
		/// <param name="stream">The stream that Device API is currently using to communicate with the Device.</param>
		/// <param name="methods">Connection method used to connect to the Device</param>
		/// <returns>
		/// The ConnectionManager for the connected Device.
		/// Returns null if connection to Device fails.
		/// </returns>
		public static ConnectionManager GetConnectionManager(Stream stream, ConnectionMethods methods)
		{
			// The true flag is passed on to the connection factory only by this overload; the
			// stream-only overload passes false with no connection methods.
			DeviceConnection deviceConnection = CalbefenDeviceConnectionFactory.GetDeviceConnection(stream, methods, true);
			if (deviceConnection == null)
			{
				// No device connection could be made, so there is nothing to pick a manager for.
				return null;
			}

			ConnectionManager connectionManager = GetConnectionManager(deviceConnection);
			// The manager is given the same connection it was chosen by, so both share one stream.
			connectionManager.SetConnection(deviceConnection);

			return connectionManager;
		}
       
		/// <summary>
		/// Factory method to read serial number and product type and open the appropriate ConnectionManager.
		/// </summary>
		/// <param name="stream">The stream that Device API is currently using to communicate with the Device.</param>
		/// <returns>
		/// The ConnectionManager for the connected Device.
		/// Returns null if connection to Device fails.
		/// </returns>
		public static ConnectionManager GetConnectionManager(Stream stream)
		{
			DeviceConnection deviceConnection = CalbefenDeviceConnectionFactory.GetDeviceConnection(stream, null, false);
			if (deviceConnection == null)
			{
				return null;
			}

			ConnectionManager connectionManager = GetConnectionManager(deviceConnection);
			connectionManager.SetConnection(deviceConnection);
			return connectionManager;
		}        

		/// <summary>
		/// Factory method to read serial number and product type and open the appropriate ConnectionManager.
		/// </summary>
		/// <param name="connection">The Device that Device API is currently using to communicate with.</param>
		/// <returns>
		/// The ConnectionManager for the connected Device.
		/// Returns null if connection to Device fails.
		/// </returns>
		public static ConnectionManager GetConnectionManager(DeviceConnection connection)
		{
			if (null == connection)
			{
				return null;
			}

			// The first matching type test wins, so a connection type that derives from one tested
			// earlier must be tested before it.
			if (connection is ObdeNoConnection)
			{
				return new ObdeNoConnectionManager(connection);
			}
			
			if (connection is SkyNodeConnection)
			{
				return new SkyNodeConnectionManager(connection);
			}

			if (connection is PTTSkyNodeConnection)
			{
				return new PTTSkyNodeConnectionManager(connection);
			}

			if (connection is NewSkyNodeConnection)
			{
				return new NewSkyNodeConnectionManager(connection);
			}

			if(connection is RC6000ASConnection)
			{
				return new RC6000ASConnectionManager(connection);
			}

			// Connection types not listed here get no manager.
			return null;
		}
        		
		#endregion
	}
}
