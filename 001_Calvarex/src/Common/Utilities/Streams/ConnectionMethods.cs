/*
 * Holds a pair of delegates supplied by the caller: one opens a stream at a requested USB speed,
 * and one closes it, with a flag for closing permanently. The constructor only stores them.
 */
using Calvarex.Common.Utilities;
using Calvarex.Common.DeviceAPI;
using System.Runtime.CompilerServices;

namespace Calvarex.Common.Utilities.Streams
{
	public class ConnectionMethods
	{
		public delegate System.IO.Stream OpenStreamMethod(DeviceConstants.USBSpeed newSpeed);
		public OpenStreamMethod OpenStream;
		
		public delegate void CloseStreamMethod(bool permanently);
		public CloseStreamMethod CloseStream;
		
		public ConnectionMethods(OpenStreamMethod openStream, CloseStreamMethod closeStream)
		{
			OpenStream = openStream;
			CloseStream = closeStream;
		}
	}
}
