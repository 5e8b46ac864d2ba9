using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// Operation driving the PTT DeviceMode Status query.
  /// Returns the currently selected PTT device mode.
  /// </summary>
  public class RequestPTTDeviceModeGetOperation : Operation
  {
    PTTDeviceMode mode;

    /// <summary>
    /// The mode is filled in only by a successful run; before that it holds the enum's default
    /// value.
    /// </summary>
    public RequestPTTDeviceModeGetOperation ( OperationCompletedCallback callback ) : base ( callback ) { }

    protected override bool RunOperation ()
    {
      //create, configure and run a status query
      RequestPTTDeviceModeGetConversation c; 
      c = new RequestPTTDeviceModeGetConversation ();

      // On failure Mode keeps its previous value, so callers must check the result before reading
      // it.
      bool success = c.Run ( connection );

      if( !success )
      {
        return false;
      }

      Mode = c.Mode;

      return success;
    }

    public PTTDeviceMode Mode
    { 
      get
      {
        return mode;
      }
      set
      {
        mode = value;
      }
    }
  }
}
