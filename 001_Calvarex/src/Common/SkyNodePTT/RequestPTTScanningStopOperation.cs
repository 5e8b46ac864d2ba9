using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// Provides an operation to send a scanning stop command
  /// Scanning stop causes the currently selected PTT DeviceMode to stop scanning for talk group activity.
  /// </summary>
  public class RequestPTTScanningStopOperation : Operation
  {
    /// <summary>
    /// Sends the scanning stop command and exposes the device's one-byte reply status.
    /// </summary>
    public RequestPTTScanningStopOperation ( OperationCompletedCallback callback ) : base ( callback ) { }

    protected override bool RunOperation ()
    {
      //create, configure and run a scanning stop command
      RequestPTTScanningStopConversation c; 
      c = new RequestPTTScanningStopConversation ();

      bool success = c.Run ( connection );

      if( !success )
      {
        return false;
      }

      // Set only on a successful run, so a stale value can remain after a failure.
      ResponseStatus = c.ResponseStatus;

      return success;
    }

    public byte ResponseStatus
    {
      get;
      set;
    }
  }
}
