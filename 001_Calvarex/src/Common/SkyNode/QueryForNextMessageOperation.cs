/*
 * Fetches the next received message by running a QueryForNextMessageConversation. It copies the
 * message count, CCB, timestamp, timestamp validity and text into settable properties for callers.
 */
using System;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    public class QueryForNextMessageOperation : Operation
    {
        public byte NumberOfMessages { get; set; }

        public byte CCB { get; set; }

        public DateTime TimeStamp { get; set; }

        public bool TimeStampValid { get; set; }

        public string Message { get; set; }

        private QueryForNextMessageConversation qfnmc;

        public QueryForNextMessageOperation() : base()
        {
        }

        public QueryForNextMessageOperation(OperationCompletedCallback callback) : base()
        {
            this.callback = callback;
        }

        protected override bool RunOperation()
        {
            this.qfnmc = new QueryForNextMessageConversation();

            // On failure nothing is copied, so the properties keep their defaults or earlier
            // values.
            if (!this.qfnmc.Run(this.connection))
            {
                return false;
            }

            this.NumberOfMessages = this.qfnmc.NumberOfMessages;
            this.CCB = this.qfnmc.CCB;
            this.TimeStamp = this.qfnmc.TimeStamp;
            this.TimeStampValid = this.qfnmc.TimeStampValid;
            this.Message = this.qfnmc.Message;

            return true;
        }
    }
}
