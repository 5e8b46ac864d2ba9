/*
 * Resets the IMU's calibration with the INIT sub-command, waits up to 5000 ms for one reply, and
 * keeps its values as the mounting rotation matrix.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Resets the IMU's calibration and reads the rotation matrix of its mounting.
    /// </summary>
    public class InitIMUCalibrationConversation : ConversationBase
    {
        public double[] RotationMatrix { get; private set; }

        protected override bool RunConversation()
        {
            IssueCommand(new IMUCommand(IMUCommand.INIT));
            WaitForResponse(5000);
            IMUResponse response = Response as IMUResponse;
            // Any other reply type or sub-command, or a count other than nine floats, fails and
            // leaves RotationMatrix as it was.
            if (response == null || response.SubCommand != IMUCommand.INIT || response.Values.Length != 9)
            {
                return false;
            }
            RotationMatrix = response.Values;
            return true;
        }
    }
}
