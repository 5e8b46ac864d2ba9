/*
 * Wraps the reply to a mode-set command. Its payload is neither checked nor read.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{ 
  class RequestPTTDeviceModeSetResponse : Response
  {
    public RequestPTTDeviceModeSetResponse ( byte[] bytes ) : base ( bytes )
    { }
  }
}
