namespace Calvarex.ObdeNo.Common.Config
{
	/// <summary>
	/// The vehicle a scripted parameter sees as VehicleInfo; FlightProcessor2 hands it on unset.
	/// </summary>
	public class ION100
	{
	}
}
