using Newtonsoft.Json;

using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.NewSkyNode
{
    /// <summary>
    /// Wrapper class for the reply message of a phonebook entry request.  
    /// </summary>
    internal class RequestPhonebookEntryResponse : Response
    {
        public PhonebookEntryResp Entry { get; set; }

        public RequestPhonebookEntryResponse(byte[] bytes) : base(bytes)
        {
            // The payload layout is defined by PhonebookEntryResp.FromBytes.
            Entry = PhonebookEntryResp.FromBytes(Payload);
        }
    }
}
