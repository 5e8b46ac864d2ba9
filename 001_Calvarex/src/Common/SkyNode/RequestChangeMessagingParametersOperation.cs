/*
 * Sends a set of messaging parameters to the device and exposes the parameters the device returns.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    public class RequestChangeMessagingParametersOperation : Operation
    {
        private MessagingParameterSet mParameters;
        private RequestChangeMessagingParametersConversation mParameterConversation;
        /// <summary>
        /// Null before RunOperation runs, because the conversation field is null until then.
        /// </summary>
        public MessagingParameterSet ResponseParameters => mParameterConversation?.ResponseParameters;

        public RequestChangeMessagingParametersOperation(MessagingParameterSet parameters)
            : base()
        {
            mParameters = parameters;
        }

        protected override bool RunOperation()
        {
            mParameterConversation = new RequestChangeMessagingParametersConversation(mParameters);
            return mParameterConversation.Run(connection);
        }
    }
}
