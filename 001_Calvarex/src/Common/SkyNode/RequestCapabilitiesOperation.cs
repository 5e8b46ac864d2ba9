/*
 * Queries the device for its feature and I/O capabilities through a single conversation. The
 * results are exposed two ways: as pass-through properties on that conversation and as a
 * dictionary keyed by the IO enum. The dictionary is filled only after the conversation succeeds;
 * on failure it keeps what it held before, which is empty for a new operation. The pass-through
 * properties read capabilitiesConversation, which stays null until RunOperation has run, so they
 * must not be read before then.
 */
using Calvarex.Common.DeviceAPI;
using System.Collections.Generic;

namespace Calvarex.Common.SkyNode
{
    public class RequestCapabilitiesOperation : Operation
    {
        /// <summary>
        /// Keys for IOAvailable; all eleven members get an entry after a successful run.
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
            IGN_INPUT,
            ANALOG_IN_1,
            ANALOG_IN_2,
            ANALOG_IN_3
        };

        private Dictionary<IO, bool> ioAvailable;
        private RequestCapabilitiesConversation capabilitiesConversation;

        public RequestCapabilitiesOperation()
            : base()
        {
            ioAvailable = new Dictionary<IO, bool>();
        }
        /// <summary>
        /// Stores the callback in the inherited field directly. Like the parameterless constructor
        /// it creates the empty dictionary, which RunOperation later fills.
        /// </summary>
        public RequestCapabilitiesOperation(OperationCompletedCallback callback)
        {
            this.callback = callback;
            ioAvailable = new Dictionary<IO, bool>();
        }

        public Dictionary<IO, bool> IOAvailable => ioAvailable;

        // Capabilities
        public bool SBDSend => capabilitiesConversation.SBDSend;
        public bool SBDReceive => capabilitiesConversation.SBDReceive;
        public bool SMSReceive => capabilitiesConversation.SMSReceive;
        public bool SMSSend => capabilitiesConversation.SMSSend;
        public bool APIVoiceControl => capabilitiesConversation.APIVoiceControl;
        public bool APISerialSecurity => capabilitiesConversation.APISerialSecurity;

        // I/O
        public bool Input1 => capabilitiesConversation.Input1;
        public bool Input2 => capabilitiesConversation.Input2;
        public bool Input3 => capabilitiesConversation.Input3;
        public bool Input4 => capabilitiesConversation.Input4;
        public bool Input5 => capabilitiesConversation.Input5;
        public bool Input6 => capabilitiesConversation.Input6;
        public bool IGNInput => capabilitiesConversation.IGNInput;
        public bool AnalogInput1 => capabilitiesConversation.AnalogInput1;
        public bool AnalogInput2 => capabilitiesConversation.AnalogInput2;
        public bool AnalogInput3 => capabilitiesConversation.AnalogInput3;
        public bool Output1 => capabilitiesConversation.Output1;

        protected override bool RunOperation()
        {
            capabilitiesConversation = new RequestCapabilitiesConversation();
            // A failed run returns before touching the dictionary. capabilitiesConversation has
            // already been replaced by then, so the pass-through properties read the failed
            // conversation.
            if (!capabilitiesConversation.Run(connection))
                return false;
            // Each entry copies the matching conversation property, so after success
            // IOAvailable[IO.INPUT_1] equals Input1.
            ioAvailable[IO.INPUT_1] = capabilitiesConversation.Input1;
            ioAvailable[IO.INPUT_2] = capabilitiesConversation.Input2;
            ioAvailable[IO.INPUT_3] = capabilitiesConversation.Input3;
            ioAvailable[IO.INPUT_4] = capabilitiesConversation.Input4;
            ioAvailable[IO.INPUT_5] = capabilitiesConversation.Input5;
            ioAvailable[IO.INPUT_6] = capabilitiesConversation.Input6;
            ioAvailable[IO.OUTPUT_1] = capabilitiesConversation.Output1;
            ioAvailable[IO.IGN_INPUT] = capabilitiesConversation.IGNInput;
            ioAvailable[IO.ANALOG_IN_1] = capabilitiesConversation.AnalogInput1;
            ioAvailable[IO.ANALOG_IN_2] = capabilitiesConversation.AnalogInput2;
            ioAvailable[IO.ANALOG_IN_3] = capabilitiesConversation.AnalogInput3;
            return true;
        }
    }
}
