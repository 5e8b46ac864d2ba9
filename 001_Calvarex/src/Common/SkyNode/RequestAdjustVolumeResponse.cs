/*
 * Reads the volume level from the first payload byte; an empty payload leaves it 0.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    public class RequestAdjustVolumeResponse : Response
    {
        private byte level;

        public byte AdjustVolume { get { return level; } }

        public RequestAdjustVolumeResponse(byte[] bytes)
            : base(bytes)
        {
            if (Payload.Length >= 1)
            {
                level = Payload[0];
            }
        }
    }
}
