/*
 * Wraps the device's reply to a file delete as a Response and exposes its first payload byte as
 * the status.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// Reply to DeleteFileCommand. Payload: status.
    /// </summary>
    public class DeleteFileResponse : Response
    {
        public DeleteFileResponse(byte[] bytes) : base(bytes)
        {
            // Any byte casts to the enum, including values with no named member; bytes after the
            // first are ignored.
            Status = (DeviceConstants.RESPONSE_STATUS)Payload[0];
        }

        public DeviceConstants.RESPONSE_STATUS Status { get; private set; }
    }
}
