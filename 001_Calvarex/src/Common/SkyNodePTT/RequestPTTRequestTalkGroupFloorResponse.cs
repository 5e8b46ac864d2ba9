/*
 * Decodes the one-byte reply to a floor request into a PTTRequestTalkGroupFloorResult. Any other
 * payload length throws.
 */
using Calvarex.Common.DeviceAPI;
using System;

namespace Calvarex.Common.SkyNodePTT
{
  class RequestPTTRequestTalkGroupFloorResponse : Response
  {
    public RequestPTTRequestTalkGroupFloorResponse ( byte[] bytes ) : base ( bytes )
    {
      if ( Payload.Length != 1 )
      {
        throw new Exception ( string.Format ( "Payload length was unexpected, expected 1, got {0}", Payload.Length ) );
      }

      // Values 0 through 6 are cast straight to the enum. A value of 7 or higher throws.
      if ( Payload[0] >= 0X07 )
      {
        throw new Exception ( string.Format ( "Received unknown result: {0}", Payload[0] ) );
      }

      ResponseStatus = (PTTRequestTalkGroupFloorResult)Payload[0];
    }

    public PTTRequestTalkGroupFloorResult ResponseStatus
    {
      get;
      set;
    }
  }
}
