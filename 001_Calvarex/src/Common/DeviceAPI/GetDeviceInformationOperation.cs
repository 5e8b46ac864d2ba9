/*
 * Fetches device information by running a RequestDeviceInformationConversation on the operation's
 * connection and exposing that conversation's results as properties.
 */
namespace Calvarex.Common.DeviceAPI
{
    public class GetDeviceInformationOperation : Operation
    {
        public GetDeviceInformationOperation()
        {
        }

        public GetDeviceInformationOperation(OperationCompletedCallback callback) : base(callback)
        {
        }

        public int Serial
        {
            get
            {
                return dic.Serial;
            }
        }

        public int ProtocolVersion
        {
            get
            {
                return dic.ProtocolVersion;
            }
        }

        public string PartNumber
        {
            get
            {
                return dic.PartNumberString;
            }
        }

        public string FirmwareVersion
        {
            get
            {
                return dic.FirmwareVersion;
            }
        }

        /// <summary>
        /// A new conversation is created on every run, so the properties show the latest run.
        /// Before the first run dic is null, and reading any property throws
        /// NullReferenceException.
        /// </summary>
        protected override bool RunOperation()
        {
            dic = new RequestDeviceInformationConversation();
            return dic.Run(connection);
        }

        private RequestDeviceInformationConversation dic;
    }
}
