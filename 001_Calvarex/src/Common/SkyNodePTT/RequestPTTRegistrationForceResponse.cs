/*
 * Checks the reply to a registration-force command, which must carry an empty payload. Any payload
 * bytes make the constructor throw.
 */
using Calvarex.Common.DeviceAPI;
using System;

namespace Calvarex.Common.SkyNodePTT
{
  class RequestPTTRegistrationForceResponse : Response
  {
    public RequestPTTRegistrationForceResponse ( byte[] bytes ) : base ( bytes )
    {
      if ( Payload.Length != 0 )
      {
        throw new Exception ( string.Format ( "Payload length was unexpected, expected 0, got {0}", Payload.Length ) );
      }
    }
  }
}
