/*
 * Wraps the device's reply to a file open as a Response and exposes its first payload byte as the
 * status.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// Reply to OpenFileCommand. Payload: status.
    /// </summary>
    public class OpenFileResponse : Response
    {
        public OpenFileResponse(byte[] bytes) : base(bytes)
        {
            // Any byte casts to the enum, including values with no named member; bytes after the
            // first are ignored.
            Status = (DeviceConstants.RESPONSE_STATUS)Payload[0];
        }

        public DeviceConstants.RESPONSE_STATUS Status { get; private set; }
    }
}
