namespace Calvarex.ObdeNo.Win.ServiceController
{
	/// <summary>
	/// The service's status, sent to the controller as JSON by the ServiceStatus callback.
	/// </summary>
	public class BaseStationState
	{
		public int LogUploaderProgress;
		public bool LogUploaderBusy;
		public int QueuedLogCount;
		public bool FTDIDriverInstalled;
		public bool CanUpload;
		public bool UpdateAvailable;
	}
}
