/*
 * Asks the device for its disk status and converts the reported cluster counts into total and used
 * kilobytes.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.LFA
{
    public class DiskUsageConversation : ConversationBase
    {
        private long mUsedKB;
        public long UsedKB
        {
            get { return mUsedKB; }
        }

        private long mTotalKB;
        public long TotalKB
        {
            get { return mTotalKB; }
        }

        private int mClusterSize;
        public int ClusterSize
        {
            get { return mClusterSize; }
        }

        /// <summary>
        /// Stays false when no DiskStatusResponse arrives or its status is not OK. In that case the
        /// size properties keep their default of zero.
        /// </summary>
        private bool mResponseOK = false;
        public bool ResponseOK
        {
            get { return mResponseOK; }
        }

        protected override bool RunConversation()
        {
            this.IssueCommand(new DiskStatusCommand());
            this.WaitForResponse(10000);
            DiskStatusResponse dsr = Response as DiskStatusResponse;
            if (dsr != null)
            {
                if (dsr.Status == DeviceConstants.RESPONSE_STATUS.OK)
                {
                    // Cluster size is divided by 1024 before multiplying. A 4096-byte cluster
                    // gives 4 KB, so 1000 clusters make 4000 KB in total, and with 600 free
                    // clusters, used is 4000 - 2400 = 1600 KB.
                    mTotalKB = (dsr.ClusterSize / 1024) * dsr.TotalClusters;
                    mUsedKB = mTotalKB - ((dsr.ClusterSize / 1024) * dsr.FreeClusters);
                    mClusterSize = dsr.ClusterSize;
                    mResponseOK = true;
                }
                else
                {
                    Logger.Warn("Disk Status response returned: " + dsr.Status.ToString());
                }
            }
            return true;
        }
    }
}
