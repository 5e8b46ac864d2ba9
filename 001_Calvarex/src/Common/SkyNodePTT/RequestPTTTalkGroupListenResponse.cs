/*
 * Takes the first payload byte as the listen status. An empty payload makes the index throw, and
 * extra bytes are ignored.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  class RequestPTTTalkGroupListenResponse : Response
  {
    public RequestPTTTalkGroupListenResponse ( byte[] bytes ) : base ( bytes )
    {
      ResponseStatus = Payload[0];
    }

    public byte ResponseStatus
    {
      get;
      set;
    }
  }
}
