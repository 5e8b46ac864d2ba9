using System;
using System.Linq;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Reply to an IMUCommand, or one streamed sample. Payload: the sub-command, then big-endian
    /// single floats (see IMUCommand).
    /// </summary>
    public class IMUResponse : Response
    {
        public IMUResponse(byte[] bytes) : base(bytes)
        {
            SubCommand = Payload[0];
            Values = Enumerable.Range(0, (Payload.Length - 1) / 4)
                .Select(i => (double)BitConverter.ToSingle(BitConverter.GetBytes(ReadNumber(1 + 4 * i, 4)), 0)).ToArray();
        }

        public byte SubCommand { get; private set; }
        public double[] Values { get; private set; }
    }
}
