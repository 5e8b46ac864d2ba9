/*
 * Sends the registration force command and waits; the result is true only when the reply is a
 * RequestPTTRegistrationForceResponse.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
	internal class RequestPTTRegistrationForceConversation : ConversationBase
	{
		public RequestPTTRegistrationForceConversation()
		{
		}

		protected override bool RunConversation()
		{
			IssueCommand(new RequestPTTRegistrationForceCommand());

			WaitForResponse();

			if (!(Response is RequestPTTRegistrationForceResponse))
			{
				return false;
			}

			return true;
		}
	}
}
