using System.Linq;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Stores a calibration (corrected = matrix * (raw - vector)) in the IMU; with a null matrix
    /// it only takes the IMU out of calibration mode.
    /// </summary>
    public class SetIMUCalibrationDataConversation : ConversationBase
    {
        private readonly float[,] matrix;
        private readonly float[] vector;

        public SetIMUCalibrationDataConversation(float[,] matrix, float[] vector)
        {
            this.matrix = matrix;
            this.vector = vector;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new IMUCommand(IMUCommand.SET, matrix == null ? new byte[0] : IMUCommand.Floats(matrix.Cast<float>().Concat(vector))));
            WaitForResponse(5000);
            IMUResponse response = Response as IMUResponse;
            return response != null && response.SubCommand == IMUCommand.SET;
        }
    }
}
