/*
 * Places an outgoing voice call to a stored number by running a RequestVoiceCallConversation over
 * the operation's connection, and exposes the device's response status. A TimeoutException raised
 * while talking to the device is logged and turned into a false result, so it does not escape
 * RunOperation.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;
using Calvarex.Common.Utilities;
using System;

namespace Calvarex.Common.SkyNode
{
    public class BeginVoiceCallOperation : Operation
    {
        public string ResponseStatus { get { return this.responseStatus; } }

        public string PhoneNumber { get { return this.phoneNumber; } }

        private string responseStatus;
        private string phoneNumber;

        public BeginVoiceCallOperation(string number) : base()
        {
            this.phoneNumber = number;
        }

        public BeginVoiceCallOperation(string number, OperationCompletedCallback callback) : base(callback)
        {
            this.phoneNumber = number;
        }

        protected override bool RunOperation()
        {
            try
            {
                RequestVoiceCallConversation conversation = new RequestVoiceCallConversation(this.phoneNumber);

                bool success = conversation.Run(this.connection);

                this.responseStatus = conversation.ResponseStatus;

                return success;
            }
            catch (TimeoutException e)
            {
                // Only TimeoutException is caught here. On this path ResponseStatus is never
                // assigned, so it keeps its previous value.
                Logger.Error("Failed to place voice call to {0}", this.phoneNumber);
                Logger.DebugEx("TimeoutException:", e);
                return false;
            }
        }
    }
}
