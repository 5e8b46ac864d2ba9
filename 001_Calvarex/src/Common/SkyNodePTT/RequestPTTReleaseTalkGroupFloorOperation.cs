using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// The operation driving the Release PTT Talk Group Floor operation.
  /// </summary>
  public class RequestPTTReleaseTalkGroupFloorOperation : Operation
  {
    /// <summary>
    /// The group number is passed unchanged to the device; no range is checked here.
    /// </summary>
    public RequestPTTReleaseTalkGroupFloorOperation( byte groupNumber, OperationCompletedCallback callback )
      : base ( callback )
    {
      GroupNumber = groupNumber;
    }

    protected override bool RunOperation ()
    {
      //create, configure and run a floor release command
      RequestPTTReleaseTalkGroupFloorConversation c; 
      c = new RequestPTTReleaseTalkGroupFloorConversation( GroupNumber );

      // Success only means the conversation ran; this operation exposes no status from the reply.
      bool success = c.Run ( connection );

      if( !success )
      {
        return false;
      }
      
      return success;
    }

    public byte GroupNumber
    {
      get;
      set;
    }

  }
}
