/*
 * Decodes several device reply payloads into typed, read-only values. RequestSystemStatusResponse
 * reads up to nine status bytes and maps most codes to fixed English sentences through switch
 * lookups; the smaller classes each read one leading byte. Every constructor passes the raw bytes
 * to the Response base and then reads its Payload, checking the length first, so a short payload
 * leaves fields at their defaults: null strings, zero numbers and '\0'.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    internal class RequestSystemStatusResponse : Response
    {
        private string opMode;
        private string gpsStatus;
        private int satComVolume;
        private int satComSignalStrength;
        private string satComStatus;
        private string potsStatus;
        private int sendBufferCount;
        private int receiveBufferCount;
        private byte ioStatus;

        public string OpMode
        {
            get
            {
                return opMode;
            }
        }

        public string GpsStatus
        {
            get
            {
                return gpsStatus;
            }
        }

        public int SatComVolume
        {
            get
            {
                return satComVolume;
            }
        }

        public int SatComSignalStrength
        {
            get
            {
                return satComSignalStrength;
            }
        }

        public string SatComStatus
        {
            get
            {
                return satComStatus;
            }
        }

        public string POTSStatus
        {
            get
            {
                return potsStatus;
            }
        }

        public int SendBufferCount
        {
            get
            {
                return sendBufferCount;
            }
        }

        public int ReceiveBufferCount
        {
            get
            {
                return receiveBufferCount;
            }
        }

        public byte IOStatus
        {
            get
            {
                return ioStatus;
            }
        }

        /// <summary>
        /// Layout: byte 0 operating mode, 1 GPS status, 2 volume and signal nibbles, 3 satellite
        /// status, 4-5 POTS status, 6 and 7 buffer counts, 8 IO status. Each check adds the next
        /// field, so a six-byte payload fills everything through POTSStatus and leaves the counts
        /// and IOStatus at 0.
        /// </summary>
        public RequestSystemStatusResponse(byte[] bytes) : base(bytes)
        {
            if (Payload.Length >= 1)
            {
                opMode = getOpMode(Payload[0]);
            }

            if (Payload.Length >= 2)
            {
                gpsStatus = getGpsStatus(Payload[1]);
            }

            if (Payload.Length >= 3)
            {
                // High nibble is volume and low nibble is signal strength, each 0-15: 0x3A gives
                // volume 3 and signal 10.
                satComVolume = (Payload[2] >> 4) & 0x0F;
                satComSignalStrength = Payload[2] & 0x0F;
            }

            if (Payload.Length >= 4)
            {
                satComStatus = getSatComStatus(Payload[3]);
            }

            if (Payload.Length >= 6)
            {
                // Big-endian, so bytes 0x00 and 0x08 give 0x0008, which reads as "Off Hook."
                int status = (Payload[4] << 8) + Payload[5];
                potsStatus = getPotsStatus(status);
            }

            if (Payload.Length >= 8)
            {
                // Raw byte values, so each count ranges from 0 to 255.
                sendBufferCount = (int)(Payload[6]);
                receiveBufferCount = (int)(Payload[7]);
            }

            if (Payload.Length >= 9)
            {
                // Kept as the raw byte; no bits are decoded here.
                ioStatus = Payload[8];
            }
        }

        private string getOpMode(byte code)
        {
            // Unlisted codes return a "Could not retrieve" sentence instead of throwing;
            // getGpsStatus follows the same rule.
            switch (code)
            {
                case 0:
                    return "Normal Operating Mode.";
                case 0x0F:
                    return "Emergency Operating Mode.";
                case 0x01:
                    return "Secondary Interval Operating Mode.";
                case 0x80:
                    return "Low Power Operating Mode.";
                case 0x81:
                    return "Heartbeat Operating Mode.";
                default:
                    return "Could not retrieve operating mode.";
            }
        }
        private string getGpsStatus(byte code)
        {
            switch (code)
            {
                case 0x01:
                    return "GPS has not yet achieved a position fix.";
                case 0x02:
                    return "GPS has valid position fix.";
                case 0x04:
                    return "GPS had valid fix and lost it.";
                case 0x10:
                    return "Antenna Error: Open Circuit.";
                case 0x20:
                    return "Antenna Error: Short Circuit.";
                case 0x40:
                    return "Failed Config.";
                case 0x41:
                    return "Unable to achieve a position fix.";
                case 0x42:
                    return "Communication Error.";
                case 0x43:
                    return "No NMEA data for at least 3 seconds.";
                default:
                    return "Could not retrieve GPS status.";
            }
        }
        private string getSatComStatus(byte code)
        {
            switch (code)
            {
                case 0x01: return "Not Registered.";
                case 0x02: return "Registered and Operating Properly.";
                case 0x10: return "Satellite Communications equipment Failed Config.";
                case 0x11: return "Registration status lost.";
                // 0xFF shares the default branch, so it and any unlisted code both read as
                // unknown.
                case 0xFF:
                default: return "Registration status unknown.";
            }
        }

        private string getPotsStatus(int code)
        {
            // Codes are matched exactly, not as bit flags: 0x0003 is not Idle plus In call but
            // "Status unknown."
            switch(code)
            {
                case 0x0000: return "Uninitialized.";
                case 0x0001: return "Idle.";
                case 0x0002: return "In call.";
                case 0x0004: return "Ringing.";
                case 0x0008: return "Off Hook.";
                case 0x0009: return "Dial Error.";
                case 0xFFFF: return "Not applicable.";
                default: return "Status unknown.";
            }
        }
    }

    public class RequestDTMFToneResponse : Response
    {
        private char tone;

        public char DTMFTone
        {
            get
            {
                return tone;
            }
        }

        public RequestDTMFToneResponse(byte[] bytes) : base(bytes)
        {
            if (Payload.Length >= 1)
            {
                // The byte is taken directly as a character code, so 0x35 gives '5' and 0x23 gives
                // '#'.
                tone = (char)Payload[0];
            }
        }
    }

    internal class RequestToPerformCommandResponse : Response
    {
        /// <summary>
        /// Adds nothing to the Response base; only the reply type itself carries meaning.
        /// </summary>
        public RequestToPerformCommandResponse(byte[] bytes) : base(bytes)
        {

        }
    }

    public class RequestVoiceCallResponse : Response
    {
        private string responseStatus;
        private bool callSuccess;

        public string ResponseStatus
        {
            get
            {
                return responseStatus;
            }
        }

        public bool CallSuccess
        {
            get
            {
                return callSuccess;
            }
        }

        public RequestVoiceCallResponse(byte[] bytes) : base(bytes)
        {
            if (Payload.Length >= 1)
            {
                // Only 0x01 counts as success; the busy, ringing and could-not-comply codes all
                // leave CallSuccess false while ResponseStatus says why.
                callSuccess = Payload[0] == 0x01;
                responseStatus = getResponseStatus(Payload[0]);
            }
        }

        public string getResponseStatus(byte code)
        {
            switch (code)
            {
                case 0x01: return "The requested number is being dialed.";
                case 0x10: return "The phone is busy. Try again.";
                case 0x20: return "The phone is currently ringing - incoming call.";
                case 0x40: return "Could not comply.";
                default: return "Unknown status.";
            }
        }
    }

    internal class TerminateVoiceCallResponse : Response
    {
        private string responseStatus;

        public string ResponseStatus
        {
            get
            {
                return responseStatus;
            }
        }

        public TerminateVoiceCallResponse(byte[] bytes) : base(bytes)
        {
            if (Payload.Length >= 1)
            {
                // 0x01 means the call was terminated and 0x40 means no call was in progress; any
                // other code yields a generic unknown text.
                responseStatus = getResponseStatusString(Payload[0]);
            }
        }

        private string getResponseStatusString(byte code)
        {
            switch (code)
            {
                case 0x01: return "The voice call was successfully terminated.";
                case 0x40: return "Could not comply - no voice call in progress.";
                default: return "Unknown response status.";
            }
        }
    }
}
