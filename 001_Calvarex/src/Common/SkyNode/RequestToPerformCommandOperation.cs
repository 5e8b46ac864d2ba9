/*
 * Asks the device to turn emergency and event states on or off. Eight flags go to a single
 * conversation, and the operating mode the device reports afterwards is kept.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    public class RequestToPerformCommandOperation : Operation
    {
        private bool mEmergencyOn;
        private bool mEmergencyOff;
        private bool mEvent1On;
        private bool mEvent1Off;
        private bool mEvent2On;
        private bool mEvent2Off;
        private bool mEvent3On;
        private bool mEvent3Off;
        private RequestToPerformCommandConversation commandConversation;

        /// <summary>
        /// Every flag defaults to false, so callers name only the ones they need, e.g. emergencyOn:
        /// true. Each state has separate on and off flags, which are passed through unchanged.
        /// </summary>
        public RequestToPerformCommandOperation(bool emergencyOn = false, bool emergencyOff = false, bool event1On = false,
            bool event1Off = false, bool event2On = false, bool event2Off = false, bool event3On = false, bool event3Off = false,
            OperationCompletedCallback callback = null)
            : base(callback)
        {
            mEmergencyOn = emergencyOn;
            mEmergencyOff = emergencyOff;
            mEvent1On = event1On;
            mEvent1Off = event1Off;
            mEvent2On = event2On;
            mEvent2Off = event2Off;
            mEvent3On = event3On;
            mEvent3Off = event3Off;
        }

        /// <summary>
        /// The current Operational Mode of the device
        /// </summary>
        public string OpMode { get; protected set; }

        protected override bool RunOperation()
        {
            commandConversation = new RequestToPerformCommandConversation(mEmergencyOn, mEmergencyOff,
                                                                          mEvent1On, mEvent1Off,
                                                                          mEvent2On, mEvent2Off,
                                                                          mEvent3On, mEvent3Off);
            var success = commandConversation.Run(connection);
            // Taken even when the run fails; the protected setter also lets subclasses set it.
            OpMode = commandConversation.OpMode;
            return success;
        }
    }
}
