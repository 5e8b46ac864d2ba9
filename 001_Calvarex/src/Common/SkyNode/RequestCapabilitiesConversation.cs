using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Reads which messaging, API, input and output features the device reports. Every flag stays
    /// false until a reply of the right type arrives.
    /// </summary>
    internal class RequestCapabilitiesConversation : ConversationBase
    {
        #region Properties

        /// <summary>
        /// If this device supports SBD receive.
        /// </summary>
        public bool SBDReceive
        {
            get { return this.sbdReceive; }
        }

        /// <summary>
        /// If this deivce supports SBD send
        /// </summary>
        public bool SBDSend
        {
            get { return this.sbdSend; }
        }

        /// <summary>
        /// If this device supports SMS receive.
        /// </summary>
        public bool SMSReceive
        {
            get { return this.smsReceive; }
        }

        /// <summary>
        /// If this device support SMS send.
        /// </summary>
        public bool SMSSend
        {
            get { return this.smsSend; }
        }
        
        /// <summary>
        /// If this device supports API Voice Control.
        /// </summary>
        public bool APIVoiceControl
        {
            get { return this.apiVoiceControl; }
        }
        
        /// <summary>
        /// If this device supports Serial Security.
        /// </summary>
        public bool APISerialSecurity
        {
            get { return this.apiSerialSecurity; }
        }

        /// <summary>
        /// If this device supports Input 1.
        /// </summary>
        public bool Input1
        {
            get { return this.input1; }
        }

        /// <summary>
        /// If this device supports Input 2.
        /// </summary>
        public bool Input2
        {
            get { return this.input2; }
        }

        /// <summary>
        /// If this device support Input 3.
        /// </summary>
        public bool Input3
        {
            get { return this.input3; }
        }

        /// <summary>
        /// If this device support Input 4.
        /// </summary>
        public bool Input4
        {
            get { return this.input4; }
        }

        /// <summary>
        /// If this device supports Input 5.
        /// </summary>
        public bool Input5
        {
            get { return this.input5; }
        }
        
        /// <summary>
        /// If this device supports Input 6.
        /// </summary>
        public bool Input6
        {
            get { return this.input6; }
        }

        /// <summary>
        /// If this device supports IGN input.
        /// </summary>
        public bool IGNInput
        {
            get { return this.ignInput; }
        }

        /// <summary>
        /// If this device supports Analog Input 1.
        /// </summary>
        public bool AnalogInput1
        {
            get { return this.analog1; }
        }

        /// <summary>
        /// If this device supports Analog Input 2.
        /// </summary>
        public bool AnalogInput2
        {
            get { return this.analog2; }
        }

        /// <summary>
        /// If this device supports Analog Input 3.
        /// </summary>
        public bool AnalogInput3
        {
            get { return this.analog3; }
        }

        /// <summary>
        /// If this device supports Output 1.
        /// </summary>
        public bool Output1
        {
            get { return this.output1; }
        }

        #endregion

        #region Conversation Logic

        /// <summary>
        /// Run the conversation by building and sending the request command and parsing the response.
        /// </summary>
        protected override bool RunConversation()
        {
            // Uses the base members directly, so an override in this class would not apply to
            // these calls.
            base.IssueCommand(new RequestCapabilitiesCommand());

            base.WaitForResponse(10000);

            RequestCapabilitiesResponse response = base.Response as RequestCapabilitiesResponse;

            // A missing reply leaves every capability false, which looks the same as a device that
            // supports nothing. Callers should check the return value.
            if (response == null)
            {
                return false;
            }

            this.sbdReceive = response.SBDReceive;
            this.sbdSend = response.SBDSend;
            this.smsReceive = response.SMSReceive;
            this.smsSend = response.SMSSend;
            // The response names this flag APICallControl, and it is exposed here as
            // APIVoiceControl.
            this.apiVoiceControl = response.APICallControl;
            this.apiSerialSecurity = response.APISerialSecurity;
            // The input, analog and output flags are copied one for one from the response's
            // availability fields.
            this.input1 = response.Input1Avail;
            this.input2 = response.Input2Avail;
            this.input3 = response.Input3Avail;
            this.input4 = response.Input4Avail;
            this.input5 = response.Input5Avail;
            this.input6 = response.Input6Avail;
            this.ignInput = response.IGNInputAvail;
            this.analog1 = response.AnalogIn1Avail;
            this.analog2 = response.AnalogIn2Avail;
            this.analog3 = response.AnalogIn3Avail;
            this.output1 = response.Out1Avail;

            return true;
        }

        #endregion

        #region Member Variables

        // SBD
        private bool sbdReceive;
        private bool sbdSend;

        // SMS
        private bool smsReceive;
        private bool smsSend;

        // API
        private bool apiVoiceControl;
        private bool apiSerialSecurity;

        // Input Available
        private bool input1;
        private bool input2;
        private bool input3;
        private bool input4;
        private bool input5;
        private bool input6;
        private bool ignInput;

        // Analog Input Available
        private bool analog1;
        private bool analog2;
        private bool analog3;

        //Output Available
        private bool output1;

        #endregion
    }
}
