/*
 * Runs a RequestProtocolVersionConversation over the operation's device connection and keeps that
 * conversation so callers can read its results through ProtocolVersionConversation once
 * Operation.Run returns; the conversation's bool result becomes the operation's Result.
 */
namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Gets a SkyNode's PB protocol version
    /// </summary>
    public class GetProtocolVersion : Operation
    {
        #region Private Members
        // results of ProtocolVersion query
        private RequestProtocolVersionConversation protocolVersionConversation;
        #endregion

        public GetProtocolVersion() : base() { }

        
        #region Properties
        public RequestProtocolVersionConversation ProtocolVersionConversation
        {
            get{ return protocolVersionConversation; }
        }

        #endregion

        #region Interfaces

        public GetProtocolVersion(OperationCompletedCallback callback) : base(callback) { }

        #endregion



        protected override bool RunOperation()
        {
            var conv = new RequestProtocolVersionConversation();
            var result = conv.Run(this.connection);
            // Assigned only after Run returns, so if Run throws, the field keeps its earlier
            // value, which is null on a first run.
            protocolVersionConversation = conv;

            return result;
        }
    }
}
