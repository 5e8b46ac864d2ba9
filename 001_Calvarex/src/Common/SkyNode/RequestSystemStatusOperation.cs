/*
 * Requests the device's system status through one conversation. Operating mode, GPS status and the
 * satellite link volume, signal strength and status are pass-through properties. The digital input
 * and output states are exposed both as properties and as a dictionary keyed by the IO enum. The
 * pass-through properties read statusConversation, which is null until RunOperation runs, and the
 * dictionary is filled only after a successful run.
 */
using Calvarex.Common.DeviceAPI;
using System.Collections.Generic;

namespace Calvarex.Common.SkyNode
{
    public class RequestSystemStatusOperation : Operation
    {
        /// <summary>
        /// Eight keys, all set after a successful run; unlike the capabilities enum there are no
        /// analog entries.
        /// </summary>
        public enum IO
        {
            INPUT_1,
            INPUT_2,
            INPUT_3,
            INPUT_4,
            INPUT_5,
            INPUT_6,
            OUTPUT_1,
            IGN_INPUT
        };

        private RequestSystemStatusConversation statusConversation;
        private Dictionary<IO, bool> ioStatus;

        public RequestSystemStatusOperation()
            : base()
        {
            ioStatus = new Dictionary<IO, bool>();
        }
        /// <summary>
        /// Stores the callback in the inherited field and, like the parameterless constructor,
        /// creates the empty dictionary.
        /// </summary>
        public RequestSystemStatusOperation(OperationCompletedCallback callback)
        {
            this.callback = callback;
            ioStatus = new Dictionary<IO, bool>();
        }

        public string OpMode => statusConversation.OpMode;
        public string GpsStatus => statusConversation.GpsStatus;
        public int SatComVolume => statusConversation.SatComVolume;
        public int SatComSignalStrength => statusConversation.SatComSignalStrength;
        public string SatComStatus => statusConversation.SatComStatus;

        public Dictionary<IO, bool> IOStatus => ioStatus;

        // Outputs
        public bool Output1 => statusConversation.Out1;

        // Inputs
        public bool Input1 => statusConversation.In1;
        public bool Input2 => statusConversation.In2;
        public bool Input3 => statusConversation.In3;
        public bool Input4 => statusConversation.In4;
        public bool Input5 => statusConversation.In5;
        public bool Input6 => statusConversation.In6;
        public bool IgnInput => statusConversation.IgnIn;

        protected override bool RunOperation()
        {
            statusConversation = new RequestSystemStatusConversation();
            // On failure the dictionary is left untouched. statusConversation has already been
            // replaced, so the properties read the failed conversation.
            if (!statusConversation.Run(connection))
                return false;
            ioStatus[IO.INPUT_1] = statusConversation.In1;
            ioStatus[IO.INPUT_2] = statusConversation.In2;
            ioStatus[IO.INPUT_3] = statusConversation.In3;
            ioStatus[IO.INPUT_4] = statusConversation.In4;
            ioStatus[IO.INPUT_5] = statusConversation.In5;
            ioStatus[IO.INPUT_6] = statusConversation.In6;
            ioStatus[IO.OUTPUT_1] = statusConversation.Out1;
            ioStatus[IO.IGN_INPUT] = statusConversation.IgnIn;
            return true;
        }     
    }
}
