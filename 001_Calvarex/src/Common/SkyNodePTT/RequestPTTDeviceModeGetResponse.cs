/*
 * Decodes the one-byte reply to a device-mode query into a PTTDeviceMode. Any other payload length
 * throws.
 */
using Calvarex.Common.DeviceAPI;
using System;

namespace Calvarex.Common.SkyNodePTT
{
  class RequestPTTDeviceModeGetResponse : Response
  {
    public RequestPTTDeviceModeGetResponse ( byte[] bytes ) : base ( bytes )
    {
      if ( Payload.Length != 1 )
      {
        throw new Exception ( string.Format ( "Payload length was unexpected, expected 1, got {0}", Payload.Length ) );
      }

      // Only byte 0 (TelephonyData) and byte 1 (PushToTalk) are accepted. Any other value throws
      // instead of leaving Mode at its default.
      switch ( Payload[0] )
      {
        case 0: Mode = PTTDeviceMode.TelephonyData; break;
        case 1: Mode = PTTDeviceMode.PushToTalk; break;
        default:
          throw new Exception ( string.Format ( "Received unknown PTT mode: {0}", Payload[0] ) );
      }
    }

    public PTTDeviceMode Mode
    {
      get;
      set;
    }
  }
}
