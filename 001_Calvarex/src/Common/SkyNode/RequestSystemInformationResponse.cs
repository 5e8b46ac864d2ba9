/*
 * Parses a system information reply payload into display strings: serial, model, up to three MCU
 * firmware versions, satellite IMEI and modem firmware. The constructor reads the fields in
 * payload order and fills each one only when the payload is long enough to hold it, so properties
 * past the end of a short reply stay null. Model decoding must run before any firmware decoding,
 * because getFirmwareVersion reads ModelNumber to choose its letter prefix.
 */
using System;
using System.Linq;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
	internal class RequestSystemInformationResponse : Response
	{
        private const byte S100_MODEL_NUMBER_BYTE = 0x10;
        private const string S100_MODEL_NUMBER = "S100";
        private const byte S200_MODEL_NUMBER_BYTE = 0x20;
        private const string S200_MODEL_NUMBER = "S200";

        private const int MCU1 = 0;
        private const int MCU2 = 1;
        private const int MCU3 = 2;

        /// <summary>
        /// Indexed by the low nibble of an S200 model byte; a nibble of 12 or above is past the
        /// table and falls back to the plain S200 name.
        /// </summary>
        private string[] S200_SUB_MODEL_NUMBER_TABLE = { "000", "001", "002", "003", "010", "011", "012", "013", "020", "021", "022", "023" };
        /// <summary>
        /// Payload offset of each MCU's two firmware bytes, indexed by MCU1, MCU2 and MCU3, which
        /// is why the length checks below are 5, 7 and 9.
        /// </summary>
        private int[] mcuTable = { 3, 5, 7 };

        public string SerialNumber { get; }
        public string ModelNumber { get; }
        public string Firmware { get; }
        public string FirmwareMCU2 { get; }
        public string FirmwareMCU3 { get; }
        public string SateliteIMEI { get; }
        public string ModemFirmware { get; }

        public RequestSystemInformationResponse(byte[] bytes) : base(bytes)
        {
            if (Payload.Length >= 2)
            {
                // Big-endian 16-bit serial in bytes 0-1, padded to four digits: 0x00 and 0x2A give
                // 42 and then "0042".
                SerialNumber = (((int)Payload[0] << 8) + Payload[1]).ToString();

                if (SerialNumber.Length < 4)
                {
                    SerialNumber = SerialNumber.PadLeft(4, '0');
                }
            }

            if (Payload.Length >= 3)
            {
                // Must stay ahead of the firmware lines below, which call ModelNumber.Contains and
                // need it set.
                ModelNumber = getModelNumber();
            }
            if (Payload.Length >= 5)
            {
                Firmware = getFirmwareVersion(MCU1);
            }
            if (Payload.Length >= 7)
            {
                FirmwareMCU2 = getFirmwareVersion(MCU2);
            }
            if (Payload.Length >= 9)
            {
                FirmwareMCU3 = getFirmwareVersion(MCU3);
            }
            if (Payload.Length >= 17)
            {
                SateliteIMEI = getIMEI();
            }
            if (Payload.Length >= 19)
            {
                // Bytes 17-18, big-endian, shown as plain decimal with no N/A check and no prefix.
                ModemFirmware = (((int)Payload[17] << 8) + (int)Payload[18]).ToString();
            }

        }

        private string getModelNumber()
        {
            // Examples: 0x10 gives "S100", 0x21 gives "S200-001", 0x2C gives "S200" because 12 is
            // past the table, any 0x3_ byte gives "S200", and anything else gives "Unknown".
            byte modelByte = Payload[2];

            if (modelByte == S100_MODEL_NUMBER_BYTE)
            {
                return S100_MODEL_NUMBER;
            }
            else if ((modelByte & 0xF0) == S200_MODEL_NUMBER_BYTE)
            {
                int subModelNumber = modelByte & 0x0F;

                if (subModelNumber >= S200_SUB_MODEL_NUMBER_TABLE.Length)
                {
                    return S200_MODEL_NUMBER;
                }

                string subModelNumberString = S200_SUB_MODEL_NUMBER_TABLE[subModelNumber];

                while (subModelNumberString.Length < 3)
                {
                    subModelNumberString = "0" + subModelNumberString;
                }

                return S200_MODEL_NUMBER + "-" + subModelNumberString;
            }
            else if ((modelByte & 0xF0) == S200_MODEL_NUMBER_BYTE + 0x10)
            {
                return S200_MODEL_NUMBER;
            }
            else
            {
                return "Unknown";
            }
        }

        private string getFirmwareVersion(int mcu)
        {
            uint version = 0;
            string versionString = "";

            int mcuIndex = mcuTable[mcu];

            // 0xFF in both bytes marks the version as absent and returns "N/A" with no prefix.
            if (Payload[mcuIndex] == 0xFF && Payload[mcuIndex + 1] == 0xFF)
            {
                return "N/A";
            }

            version += (uint)Payload[mcuIndex] << 8;
            version += Payload[mcuIndex + 1];

            versionString = version.ToString();

            // S100 models get "T" and S200 variants get "S": bytes 0x01 and 0x2C give 300, shown
            // as "S300" on an S200-001; an "Unknown" model gets no letter.
            if (ModelNumber.Contains(S100_MODEL_NUMBER))
            {
                versionString = "T" + versionString;
            }

            if (ModelNumber.Contains(S200_MODEL_NUMBER))
            {
                versionString = "S" + versionString;
            }

            return versionString;
        }

        private string getIMEI()
        {
            string imeiString = "";

            // Valid ranges, from 1 to 5 digits
            ushort ucHigh = 0;
            ushort i3 = 0;
            ushort i2 = 0;
            ushort i1 = 0;

            // Bytes 9-16 hold four big-endian 16-bit groups, printed with at least 3, 4, 4 and 4
            // digits and joined; 35 prints as "035" or "0035", while a value wider than its width
            // prints in full and lengthens the string.
            ucHigh += (ushort)(Payload[9] << 8);
            ucHigh += (ushort)(Payload[10]);
            i3 += (ushort)(Payload[11] << 8);
            i3 += (ushort)(Payload[12]);
            i2 += (ushort)(Payload[13] << 8);
            i2 += (ushort)(Payload[14]);
            i1 += (ushort)(Payload[15] << 8);
            i1 += (ushort)(Payload[16]);

            imeiString += String.Format("{0:d3}", ucHigh);
            imeiString += String.Format("{0:d4}", i3);
            imeiString += String.Format("{0:d4}", i2);
            imeiString += String.Format("{0:d4}", i1);

            return imeiString;
        }
    }
}
