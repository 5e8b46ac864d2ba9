/*
 * Turns the first byte of a message status reply into a readable description: queued, transmitted,
 * deleted, or unique ID not recognized.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response to a Message Status Query, containing the current status of the submitted message
    /// </summary>
    internal class QueryMessageStatusResponse : Response
    {
        private string responseStatus;

        public QueryMessageStatusResponse(byte[] bytes)
            : base(bytes)
        {
            // An empty payload leaves ResponseStatus null, and only the first byte is read. Codes
            // outside the four known ones map to "Message status Unknown".
            if (Payload.Length >= 1)
            {
                responseStatus = getResponseStatus(Payload[0]);
            }
        }

        private string getResponseStatus(byte code)
        {
            switch (code)
            {
                case 0x01:
                    return "Message is queued for transmission";
                case 0x02:
                    return "Message was successfully transmitted";
                case 0x80:
                    return "Message deleted from queue";
                case 0x88:
                    return "Message Unique ID not recognized";
                default:
                    return "Message status Unknown";
            }
        }

        public string ResponseStatus => responseStatus;
    }
}
