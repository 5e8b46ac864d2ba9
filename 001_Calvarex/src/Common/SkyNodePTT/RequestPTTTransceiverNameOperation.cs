using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// Provides an operation to send a Transceiver Name Request command
  /// </summary>
  public class RequestPTTTransceiverNameOperation : Operation
  {
    /// <summary>
    /// Queries the transceiver name; the name is only valid once the operation reports success.
    /// </summary>
    public RequestPTTTransceiverNameOperation ( OperationCompletedCallback callback ) : base ( callback ) { }

    protected override bool RunOperation ()
    {
      //create, configure and run a transceiver name query
      RequestPTTTransceiverNameConversation c; 
      c = new RequestPTTTransceiverNameConversation ();

      bool success = c.Run ( connection );

      if( !success )
      {
        return false;
      }

      // The conversation has already cut the name at the first null and trimmed spaces.
      TransceiverName = c.TransceiverName;

      return success;
    }

    public string TransceiverName
    {
      get;
      set;
    }

  }
}
