using Calvarex.Common.DeviceAPI;
using static Calvarex.Common.DeviceAPI.DeviceConstants;
using Newtonsoft.Json;

namespace Calvarex.Common.RC6000AS
{
    /// <summary>
    /// Contains the current DisplayConfiguration of the target
    /// </summary>
    internal class CDUDisplayConfigurationResponse : Response
    {
        /// <summary>
        /// Payload needs at least three bytes: brightness, then the right-side LED state, then the
        /// left-side LED state.
        /// </summary>
        public CDUDisplayConfigurationResponse(byte[] bytes) : base(bytes)
        {
            currentBrightness = Payload[0];
            currentLEDState[0] = (CDU_LED_State)Payload[1];
            currentLEDState[1] = (CDU_LED_State)Payload[2];
        }

        /// <summary>
        /// The target's current readable within this Response
        /// </summary>
        public byte CurrentBrightness { get { return currentBrightness; } }

        byte currentBrightness;

        /// <summary>
        /// The target's current readable within this Response
        /// right sided LED's [0], left sided LED's [1]
        /// </summary>
        public CDU_LED_State[] CurrentLEDState { get { return currentLEDState; } }

        CDU_LED_State[] currentLEDState = new CDU_LED_State[2];
    }
}
