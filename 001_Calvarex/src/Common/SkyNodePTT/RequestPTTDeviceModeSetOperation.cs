using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// Operation driving the PTT device mode command.
  /// Sets the currently selected PTT device mode to the specified value.
  /// </summary>
  public class RequestPTTDeviceModeSetOperation : Operation
  {
    /// <summary>
    /// The mode to send is fixed at construction and read again each time the operation runs.
    /// </summary>
    public RequestPTTDeviceModeSetOperation ( PTTDeviceMode newMode, OperationCompletedCallback callback ) : base ( callback ) 
    {
      Mode = newMode;
    }

    protected override bool RunOperation ()
    {
      //create, configure and run a mode set command
      RequestPTTDeviceModeSetConversation c; 
      // A fresh conversation per run carries the current Mode, so changing Mode between runs
      // changes what is sent.
      c = new RequestPTTDeviceModeSetConversation(Mode);

      return c.Run ( connection );
    }

    public PTTDeviceMode Mode
    {
      get;
      set;
    }
  }
}
