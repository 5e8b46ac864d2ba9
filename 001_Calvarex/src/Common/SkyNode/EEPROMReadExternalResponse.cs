/*
 * Decodes the payload of an external EEPROM read reply. The first byte is a status code, which
 * becomes a readable message, and any bytes after it are kept as the data read. An empty payload
 * leaves every field at its default: false, null and null.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response sent from SkyModemNode after an EEPROM read operation
    /// </summary>
    internal class EEPROMReadExternalResponse : Response
    {
        private bool readSuccess;
        private string responseStatus;
        private byte[] eepromData;

        public EEPROMReadExternalResponse(byte[] bytes) : base(bytes)
        {
            if (Payload.Length < 1)
                return;
            responseStatus = getStatus(Payload[0]);
            // Code 1 marks success, and code 0 returns before anything is copied. Any other code
            // leaves readSuccess false but still copies the remaining bytes, so EEPROMData can be
            // set while ReadSuccess is false.
            if (Payload[0] == 1)
                readSuccess = true;
            else if (Payload[0] == 0)
            {
                readSuccess = false;
                return;
            }
            // Everything after the status byte becomes the data, e.g. payload [0x01, 0xAA, 0xBB]
            // gives the two-byte array [0xAA, 0xBB].
            eepromData = new byte[Payload.Length - 1];
            Array.Copy(Payload, 1, eepromData, 0, Payload.Length - 1);
        }
        private string getStatus(byte code)
        {
            switch (code)
            {
                case 0x01:
                    return "All the requested data was retrieved.";
                case 0x00:
                    return "The request failed. No retrieved data is provided.";
                case 0x03:
                    return "Requested read was too long. The maximum possible number of bytes has been included.";
                case 0x88:
                    return "Requested EEPROM not supported on this device.";
                default:
                    return "Unknown response status.";
            }
        }

        public bool ReadSuccess => readSuccess;
        public string ResponseStatus => responseStatus;
        public byte[] EEPROMData => eepromData;
    }
}
