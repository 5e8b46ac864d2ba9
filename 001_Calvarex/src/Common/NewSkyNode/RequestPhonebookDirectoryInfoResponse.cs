using System.IO;
using Newtonsoft.Json;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.NewSkyNode
{
    /// <summary>
    /// Wrapper class for the reply to the Directory/Phonebook Info request
    /// </summary>
    internal class RequestPhonebookDirectoryInfoResponse : Response
    {
        public PhonebookDirInfo DirInfo { get; set; }

        public RequestPhonebookDirectoryInfoResponse(byte[] bytes) : base(bytes)
        {
            // The payload layout is defined by PhonebookDirInfo.FromBytes.
            DirInfo = PhonebookDirInfo.FromBytes(Payload);
        }
	}

}
