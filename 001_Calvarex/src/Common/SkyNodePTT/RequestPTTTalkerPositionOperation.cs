using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// Operation driving the PTT Talker Position query.
  /// Provides detailed last-position information for talkers.
  /// </summary>
  public class RequestPTTTalkerPositionOperation : Operation
  {
    /// <summary>
    /// The parameterless constructor leaves the completion callback to the base class default.
    /// </summary>
    public RequestPTTTalkerPositionOperation ()
    {
    }

    public RequestPTTTalkerPositionOperation ( OperationCompletedCallback callback ) : base ( callback ) 
    { 
    }

    protected override bool RunOperation ()
    {
      //create, configure and run a talker position query
      RequestPTTTalkerPositionConversation c; 
      c = new RequestPTTTalkerPositionConversation ();

      // A failed run leaves TalkerPosition unchanged, which is null if it was never set.
      bool success = c.Run ( connection );

      if( !success )
      {
        return false;
      }

      // Holds one talker position record, decoded by PTTTalkerPosition.FromBytes.
      TalkerPosition = c.TalkerPosition;
      return true;
    }

    public PTTTalkerPosition TalkerPosition
    {
      get;
      set;
    }

  }
}
