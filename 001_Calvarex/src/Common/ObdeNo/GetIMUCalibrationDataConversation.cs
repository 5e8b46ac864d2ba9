using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Streams IMU samples at the given rate until StopMeasurements is called (from any thread);
    /// Run blocks meanwhile and raises MeasurementReceived for each sample, with the 12 values of
    /// IMUCommand's SAMPLE in their order: magnetometer, accelerometer, gyro, yaw/pitch/roll.
    /// </summary>
    public class GetIMUCalibrationDataConversation : ConversationBase
    {
        public delegate void MeasurementReceivedHandler(double[] meas, int rate);
        public event MeasurementReceivedHandler MeasurementReceived;

        private readonly int rate;
        private volatile bool stop;

        public GetIMUCalibrationDataConversation(int rate)
        {
            this.rate = rate;
        }

        public void StopMeasurements()
        {
            stop = true;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new IMUCommand(IMUCommand.STREAM, (byte)(rate >> 8), (byte)rate));
            while (!stop)
            {
                WaitForResponse(5000);
                IMUResponse sample = Response as IMUResponse;
                if (sample != null && sample.SubCommand == IMUCommand.SAMPLE && !stop)
                {
                    MeasurementReceived?.Invoke(sample.Values, rate);
                }
            }

            // Samples sent before the unit takes the stop are read and dropped up to its reply.
            IssueCommand(new IMUCommand(IMUCommand.STREAM, 0, 0));
            IMUResponse reply;
            do
            {
                WaitForResponse(5000);
                reply = Response as IMUResponse;
            }
            while (reply == null || reply.SubCommand != IMUCommand.STREAM);
            return true;
        }
    }
}
