using Calvarex.Common.DeviceAPI;
using Newtonsoft.Json;

namespace Calvarex.Common.RC6000AS
{
    /// <summary>
    /// Just an Ack response from SetupKeyEvents. 
    /// </summary>
    internal class CDUKeyEventResponse : Response
    {
        /// <summary>
        /// Carries no fields; the type alone marks the acknowledgement.
        /// </summary>
        public CDUKeyEventResponse(byte[] bytes) : base(bytes){ }
    }
}
