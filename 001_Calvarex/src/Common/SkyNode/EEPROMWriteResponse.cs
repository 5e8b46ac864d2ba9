/*
 * Decodes the one-byte status of an EEPROM write reply into a success flag and a readable status
 * message; bytes after the first are ignored.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response from SkyModemNode after an EEPROM write operation
    /// </summary>
    internal class EEPROMWriteResponse : Response
    {
        private bool writeSuccess;
        private string responseStatus;

        public bool WriteSuccess => writeSuccess;

        public string ResponseStatus => responseStatus;

        public EEPROMWriteResponse(byte[] bytes) : base(bytes)
        {
            // With an empty payload both fields keep their defaults: WriteSuccess is false and
            // ResponseStatus is null. Only 0x01 counts as success; 0x00, 0x88 and unknown codes
            // all leave the flag false.
            if (Payload.Length >= 1)
            {
                if (Payload[0] == 0x01)
                    writeSuccess = true;
                responseStatus = getResponseStatus(Payload[0]);
            }
        }

        private string getResponseStatus(byte code)
        {
            switch (code)
            {
                case 0x01:
                    return "All requested data was written successfully.";
                case 0x00:
                    return "Part or all of the write function failed.";
                case 0x88:
                    return "Requested EEPROM not supported by device.";
                default:
                    return "Unknown response status";
            }
        }
    }
}
