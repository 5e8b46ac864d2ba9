using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// Provides an operation to send a scanning start command
  /// Scanning start causes the currently selected PTT DeviceMode to begin scanning for talk group activity.
  /// </summary>
  public class RequestPTTScanningStartOperation : Operation
  {
    /// <summary>
    /// The mask is passed unchanged to the scanning start command and is private, so callers cannot
    /// read it back.
    /// </summary>
    public RequestPTTScanningStartOperation( ushort groupMask, OperationCompletedCallback callback ) : base ( callback )
    {
      GroupMask = groupMask;
    }

    protected override bool RunOperation ()
    {
      //create, configure and run a scanning start command
      RequestPTTScanningStartConversation c; 
      c = new RequestPTTScanningStartConversation( GroupMask );

      bool success = c.Run ( connection );
      if( !success )
      {
        return false;
      }

      // The status byte is copied only when the conversation succeeds; on failure it keeps its
      // earlier value.
      ResponseStatus = c.ResponseStatus;

      return success;
    }

    private ushort GroupMask
    {
      get;
      set;
    }

    public byte ResponseStatus
    {
      get;
      set;
    }
  }
}
