using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response to a query for messages, contains the number new messages held in the device buffer
    /// </summary>
    internal class QueryForNewMessagesResponse : Response
    {
        private int numMessages;

        public QueryForNewMessagesResponse(byte[] bytes)
            : base(bytes)
        {
            if (Payload.Length >= 1)
            {
                numMessages = Payload[0];
            }
        }

        public int NumMessages => numMessages;
    }
}
