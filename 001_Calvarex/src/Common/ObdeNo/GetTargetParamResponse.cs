using Calvarex.Common.DeviceAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// An ObdeNo's identity. Payload: serial, firmware, hardware, MAC address, mod and the
    /// comma-separated hardware features as zero-terminated strings, then the config identifier
    /// and the SVN revision, four bytes big-endian each.
    /// </summary>
    public class GetTargetParamResponse : Response
    {
        public GetTargetParamResponse(byte[] bytes) : base(bytes)
        {
            int offset = 0;
            Serial = ReadString(ref offset);
            Firmware = ReadString(ref offset);
            Hardware = ReadString(ref offset);
            MACAddress = ReadString(ref offset);
            Mod = ReadString(ref offset);
            FeatureList = ReadString(ref offset).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            ConfigIdentifier = ReadNumber(offset, 4);
            SVN = ReadNumber(offset + 4, 4);
        }

        public string Serial { get; private set; }
        public string Firmware { get; private set; }
        public string Hardware { get; private set; }
        public string MACAddress { get; private set; }
        public string Mod { get; private set; }
        public List<string> FeatureList { get; private set; }
        public uint ConfigIdentifier { get; private set; }
        public uint SVN { get; private set; }
    }
}
