/*
 * Sends a volume level to the device and keeps both the level requested and the level the device
 * reports back.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    public class RequestAdjustVolumeOperation : Operation
    {
        private byte levelSent;
        private byte levelReturned;

        public byte AdjustVolumeSent { get { return levelSent; } }
        public byte AdjustVolumeReturned { get { return levelReturned; } }

        public RequestAdjustVolumeOperation(byte level)
            : base()
        {
            levelSent = level;
        }

        public RequestAdjustVolumeOperation(byte level, OperationCompletedCallback callback)
            : base(callback)
        {
            levelSent = level;
        }

        protected override bool RunOperation()
        {
            // Levels above 7 are logged and fail here without contacting the device, so only 0 to
            // 7 reach the conversation.
            if ((levelSent < 0) || (levelSent > 7))
            {
                Utilities.Logger.Warn("Invalid Audio Level {0}", levelSent);
                return false;
            }
            var conv = new RequestAdjustVolumeConversation(levelSent);
            bool success = conv.Run(connection);
            // Copied whether or not the conversation succeeded, so check the return value before
            // trusting AdjustVolumeReturned.
            levelReturned = conv.AdjustVolumeReturned;
            return success;
        }
    }
}
