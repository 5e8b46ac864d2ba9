using Calvarex.Common.DeviceAPI;
using Newtonsoft.Json;

namespace Calvarex.Common.RC6000AS
{
    /// <summary>
    /// Just an Ack response from InitializeDisplay or SetDisplayManipulation. 
    /// </summary>
    internal class CDUDisplayUpdateResponse : Response
    {
        /// <summary>
        /// Carries no fields; the type alone tells the caller the command was acknowledged.
        /// </summary>
        public CDUDisplayUpdateResponse(byte[] bytes) : base(bytes){ }
    }
}
