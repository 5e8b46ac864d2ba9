using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// Reply to DiskStatusCommand. Payload: status, cluster size in bytes, total clusters and free clusters, each four bytes big-endian.
    /// </summary>
    public class DiskStatusResponse : Response
    {
        public DiskStatusResponse(byte[] bytes) : base(bytes)
        {
            Status = (DeviceConstants.RESPONSE_STATUS)Payload[0];
            ClusterSize = (int)ReadNumber(1, 4);
            TotalClusters = ReadNumber(5, 4);
            FreeClusters = ReadNumber(9, 4);
        }

        public DeviceConstants.RESPONSE_STATUS Status { get; private set; }
        public int ClusterSize { get; private set; }
        public long TotalClusters { get; private set; }
        public long FreeClusters { get; private set; }
    }
}
