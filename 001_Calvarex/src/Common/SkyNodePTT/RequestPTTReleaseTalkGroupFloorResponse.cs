/*
 * Wraps the reply to a floor-release command without checking or reading its payload.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  class RequestPTTReleaseTalkGroupFloorResponse : Response
  {
    public RequestPTTReleaseTalkGroupFloorResponse ( byte[] bytes ) : base ( bytes )
    { }
  }
}
