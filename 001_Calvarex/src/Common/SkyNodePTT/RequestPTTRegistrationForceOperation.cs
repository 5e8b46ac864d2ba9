using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// The operation driving the PTT Registration Force command.
  /// </summary>
  public class RequestPTTRegistrationForceOperation : Operation
  {
    /// <summary>
    /// Sends the registration force command; the result carries no data beyond success or failure.
    /// </summary>
    public RequestPTTRegistrationForceOperation ( OperationCompletedCallback callback ) : base ( callback ) { }

    protected override bool RunOperation ()
    {
      //create, configure and run a registration force command
      RequestPTTRegistrationForceConversation c; 
      c = new RequestPTTRegistrationForceConversation ();

      bool success = c.Run ( connection );

      if( !success )
      {
        return false;
      }

      return success;
    }
  }
}
