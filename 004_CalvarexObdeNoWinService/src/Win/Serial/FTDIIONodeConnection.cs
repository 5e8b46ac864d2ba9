using ObdeNoConnection = Calvarex.Common.ObdeNo.ObdeNoConnection;

namespace Calvarex.ObdeNo.Win.Serial
{
	/// <summary>
	/// A unit reached over USB, on the serial port its stream holds.
	/// </summary>
	public class FTDIIONodeConnection : ObdeNoConnection
	{
		public FTDIIONodeConnection(FTDISerialStream stream) : base(stream)
		{
			PortName = stream.PortName;
		}

		public string PortName { get; private set; }
	}
}
