using Calvarex.Common.DeviceAPI;
using System;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response from EMPB after an internal EEPROM read operation
    /// </summary>
    internal class EEPROMReadMCUResponse : Response
    {
        private bool readSuccess;

        private byte[] eepromData;

        public EEPROMReadMCUResponse(byte[] bytes)
            : base(bytes)
        {
            if (Payload.Length < 1)
                return;
            // Any payload of at least one byte counts as success, and an empty payload leaves the
            // data null.
            readSuccess = true;
            eepromData = new byte[Payload.Length];
            Array.Copy(Payload, 0, eepromData, 0, eepromData.Length);
        }

        /// <summary>
        /// Set to true if the EEPROM read succeded
        /// </summary>
        public bool ReadSuccess => readSuccess;

        /// <summary>
        /// Array of bytes representing the data gathered from the EEPROM read
        /// </summary>
        public byte[] EEPROMData => eepromData;
    }
}
