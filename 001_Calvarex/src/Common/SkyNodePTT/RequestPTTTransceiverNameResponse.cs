using Calvarex.Common.DeviceAPI;
using System;
using System.Text;

namespace Calvarex.Common.SkyNodePTT
{
  class RequestPTTTransceiverNameResponse : Response
  {
    public RequestPTTTransceiverNameResponse ( byte[] bytes ) : base ( bytes )
    {
      // The name is a fixed 14-byte field; any other length throws.
      if ( Payload.Length != 14 )
      {
        throw new Exception ( string.Format ( "Payload length was unexpected, expected 14, got {0}", Payload.Length ) );
      }

      TransceiverName = Encoding.ASCII.GetString ( Payload, 0, Payload.Length );
      // Cut at the first null, if any, then spaces trimmed; a name with no null byte is kept
      // whole.
      TransceiverName = TransceiverName.Split ( '\0' )[0].Trim ( (char)0x20 );
    }

    public string TransceiverName
    {
      get;
      set;
    }

  }
}
