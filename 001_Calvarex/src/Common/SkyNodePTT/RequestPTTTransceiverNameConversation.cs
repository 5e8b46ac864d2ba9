/*
 * Sends a transceiver-name command, calls WaitForResponse with a limit of 500, then copies the
 * name from the reply when the reply is a RequestPTTTransceiverNameResponse.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  class RequestPTTTransceiverNameConversation : ConversationBase
  {
    protected override bool RunConversation ()
    {
      IssueCommand ( new RequestPTTTransceiverNameCommand () );

      WaitForResponse ( 500 );

      RequestPTTTransceiverNameResponse resp = Response as RequestPTTTransceiverNameResponse;
      // A missing reply, or a reply of another type, gives null here. The conversation then
      // returns false and leaves TransceiverName unset.
      if( resp == null )
      {
        return false;
      }

      TransceiverName = resp.TransceiverName;

      return true;
    }

    public string TransceiverName
    {
      get;
      set;
    }
  }
}
