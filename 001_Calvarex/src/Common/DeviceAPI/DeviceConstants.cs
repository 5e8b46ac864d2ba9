/*
 * Gathers the byte values, enums and small lookups used to build and read device packets: command
 * group bytes with their sub-command bytes, control characters, device and connection types, and
 * mappings from file types to directories, from speed settings to baud rates and from raw
 * call-state codes to CallState. The same byte value appears in unrelated groups (0xC0, 0x20, 0x11
 * and 0x65 each occur more than once), so a value only has meaning together with the group byte it
 * follows. Only the static methods hold logic; everything else is constant data.
 */
namespace Calvarex.Common.DeviceAPI
{
    using System;

    public static class DeviceConstants
    {
        /// <summary>
        /// Members have implicit values numbered in order from 0, and the enum is Serializable.
        /// Inserting or reordering members therefore changes which member a stored number maps back
        /// to.
        /// </summary>
        [Serializable]
        public enum ConnectionMethod
        {
            NotConnected,
            USB,
            WiFi,
            Serial,
            Deleted,
            Unknown,
            TruConnectBTLE
        }

        /// <summary>
        /// Each member's value is itself a baud rate, and getBaudRate returns exactly that number
        /// for every defined member.
        /// </summary>
        public enum USBSpeed
        {
            Bootloader  = 57600,
            SkyNodeSlow = 19200,
            Slow  = 115200,
            High  = 921600,
            Super = 1200000,
        }

        /// <summary>
        /// This is the length of the Header, which a addressed driection and consists of the length of the packet, number of arguments, and the two address fields.
        /// 
        /// </summary>
        public const int HEADER_LENGTH = 5;
        /// <summary>
        /// This is the length of the trailing CRC field of a packet.
        /// </summary>
        public const int CRC_LENGTH = 2;

        #region Attention and Acknowledge Characters
        public const byte ATTN = 0x08;          // ^H (Backspace) - For ObdeNo
        public const byte SKYNODE_ATTN = 0x07;  // ^G (Bell) - For Sky Node
        /// <summary>
        /// Notification.ACK starts its reply packet with this byte, followed by two bytes copied
        /// from the received packet, two zero bytes and a two-byte CRC over the first five bytes.
        /// </summary>
        public const byte ACK = 0x06;           // ^F
        public const byte NAK = 0x15;           // ^U
        #endregion

        // In an attempt to keep this sane, the main destinations will have their own classes to store their associated constants
        // Those constants will go here

        #region Device Constants

        #region Shared Commands
        public const byte SHARED_COMMAND_HEX20 = 0x20;
        /// <summary>
        /// In this region 0x01 is also used by SHC_REBOOT and other groups, so these values are
        /// only distinct when read together with their group byte.
        /// </summary>
        public const byte SH2_REQUEST_PROTOCOL_VERSION = 0x01;
        public const byte SH2_REQUEST_DEVICE_INFO = 0x17;
        public const byte SH2_REQUEST_COMMAND_LIST = 0x18;
        #endregion

        #region CDU Commands
        public const byte CDU_COMMAND_HEX30 = 0x30;
        public const byte CDU_DISPLAY_UPDATE = 0x00;
        public const byte CDU_DISPLAY_CONFIG = 0x01;
        public const byte CDU_KEY_EVENT = 0x02;
        #endregion

        #region Shared c0
        /// <summary>
        /// Has the same value as SYSTEM_COMMAND, so either name matches the same group byte.
        /// </summary>
        public const byte SHARED_COMMAND_HEXC0 = 0xC0;
        public const byte SHC_REBOOT = 0x01;
        #endregion

        /// <summary>
        /// Members are not contiguous and are listed out of numeric order, so an arbitrary key byte
        /// should be checked with Enum.IsDefined before it is cast.
        /// </summary>
        public enum CDUKeyTypes
        {
            KEYPAD_NONE = 0x00,
            KEYPAD_HOME = 0x48,
            KEYPAD_S1 = 0x01,
            KEYPAD_S2 = 0x02,
            KEYPAD_S3 = 0x03,
            KEYPAD_MENU = 0x4D,
            KEYPAD_DEL = 0x08,
            KEYPAD_ENTER = 0x0A,
            KEYPAD_SPACE = 0x20,
            KEYPAD_MAYDAY = 0x04,
            KEYPAD_F1 = 0x05,
            KEYPAD_F2 = 0x06,
            KEYPAD_F3 = 0x07,
            KEYPAD_ASTERISK = 0x2A,
            KEYPAD_POUND = 0x23,
            KEYPAD_0 = 0x30,
            KEYPAD_1 = 0x31,
            KEYPAD_2 = 0x32,
            KEYPAD_3 = 0x33,
            KEYPAD_4 = 0x34,
            KEYPAD_5 = 0x35,
            KEYPAD_6 = 0x36,
            KEYPAD_7 = 0x37,
            KEYPAD_8 = 0x38,
            KEYPAD_9 = 0x39
        }

        /// <summary>
        /// LED_NO_CHANGE is 0, so a zero-initialized value of this enum equals LED_NO_CHANGE.
        /// </summary>
        public enum CDU_LED_State
        {
            LED_NO_CHANGE = 0x00,
            LED_OFF = 0x01,
            LED_ON = 0x02,
            LED_SLOW_BLINK = 0x03,
            LED_FAST_BLINK = 0x04
        }

        #region ObdeNo Specific Commands
        public const byte KEEP_ALIVE = 0xCC;

        #region File Commands
        public const byte FILE_COMMAND = 0xCD;
        /// <summary>
        /// Sub-command 0x06 has no name in this list; FC_DELETE_FILE is 0x05 and FC_DISK_STATUS
        /// follows at 0x07.
        /// </summary>
        public const byte FC_GET_DIR = 0x00;
        public const byte FC_WRITE_FILE = 0x01;
        public const byte FC_READ_FILE = 0x02;
        public const byte FC_OPEN_FILE = 0x03;
        public const byte FC_CLOSE_FILE = 0x04;
        public const byte FC_DELETE_FILE = 0x05;
        public const byte FC_DISK_STATUS = 0x07;
        public const byte FC_SYNC = 0x08;
        public const byte FC_REQ_CRC = 0x09;
        public const byte FC_COMMIT = 0x0a;
        #endregion

        #region System Commands
        /// <summary>
        /// Shares 0xC0 with SHARED_COMMAND_HEXC0. Its sub-commands are listed out of numeric order,
        /// and SC_GET_TARGET_PARAM (0x00) comes last.
        /// </summary>
        public const byte SYSTEM_COMMAND = 0xC0;
        public const byte SC_SEND_IMU_COMMAND = 0x04;
        public const byte SC_LOGGING_MODE = 0x02;
        public const byte SC_OPERATIONAL_MODE = 0x05;
        public const byte SC_BAUD_RATE = 0x06;
        public const byte SC_POWER_STATE = 0x08;
        public const byte SC_POWER_DOWN = 0x09;
        public const byte SC_GET_TARGET_PARAM = 0x00;
        #endregion

        /// <summary>
        /// Values run 0 to 3 without gaps, so any byte above 3 has no member.
        /// </summary>
        public enum LoggingMode
        {
            Init = 0x00,
            Ground = 0x01,
            InFlight = 0x02,
            Maintenance = 0x03
        }

        public enum OperationalMode
        {
            Logging = 0x00,
            IMUCalibration = 0x01
        }

        /// <summary>
        /// Query is 0, so default(OperationalModeAction) is Query.
        /// </summary>
        public enum OperationalModeAction
        {
            Query = 0x00,
            Stop = 0x01,
            Start = 0x02
        }

        /// <summary>
        /// Values for determining what the power state of our device is
        /// </summary>
        public enum PowerStates
        {
            /// <summary>
            /// No member is 0, so default(PowerStates) is not one of the named states.
            /// </summary>
            LinePower = 0x01,
            BatteryPower = 0x02,
            Shutdown = 0x03,
            USBPower = 0x04
        }


        #region OTA command constants
        /// <summary>
        /// OBDENO_OTA_CCB and OTA_HEADER_LENGTH are int while the other OTA values are byte.
        /// OTA_HEADER_LENGTH holds a length, not a command code.
        /// </summary>
        public const int OBDENO_OTA_CCB = 0x00;
        public const byte OTA_SHELL_COMMAND = 0x00;
        public const byte OTA_REQUEST_OBDENO_INFO = 0x01;
        public const byte OTA_REQUEST_CONFIG_UPDATE = 0x02;
        public const byte OTA_NOTIFY_CONFIG_UPDATE = 0x03;
        public const int OTA_HEADER_LENGTH = 0x03;
        #endregion

        #region SBD Command constants
        public const byte SBD_COMMAND = 0x10;
        public const byte SBD_ISSUE_PLAIN = 0xF5;
        public const byte SBD_ISSUE_GPS_TIME = 0xF6;
        public const byte SBD_ISSUE_GPS_TIME_LOCATION = 0xF7;
        public const byte SBD_ISSUE_GPS_TIME_LOCATION_IOSTATUS = 0xF8;

        /// <summary>
        /// Each member equals the matching SBD_ISSUE_ constant. For example,
        /// (byte)SBDExtraInfo.Timestamp_Location gives 0xF7, the same as
        /// SBD_ISSUE_GPS_TIME_LOCATION.
        /// </summary>
        public enum SBDExtraInfo
        {
            None = 0xF5,
            Timestamp = 0xF6,
            Timestamp_Location = 0xF7,
            Timestamp_Location_IO = 0xF8
        }
        #endregion

        #region Message Command Constants
        public const byte MESSAGE_COMMAND = 0x12;
        public const byte MC_QUERY_MESSAGE_SEND_STATUS = 0x10;
        public const byte MC_QUERY_FOR_NEW_MESSAGES = 0x11;
        public const byte MC_QUERY_FOR_NEXT_MESSAGE = 0x12;
        public const byte MC_DELETE_QUEUED_MESSAGE = 0x40;
        #endregion

        #region Data Read Command Constants
        /// <summary>
        /// Has the same value as SHARED_COMMAND_HEX20, 0x20.
        /// </summary>
        public const byte DATA_READ_COMMAND = 0x20;
        public const byte DRC_ENTER_PIN_CODE = 0x00;
        public const byte DRC_GET_SYSTEM_INFO = 0x02;
        public const byte DRC_GET_SYSTEM_STATUS = 0x03;
        public const byte DRC_GET_SKYNODE_CAPABILITIES = 0x04;
        public const byte DRC_GET_CONFIGURABLE_FIELDS = 0x08;
        public const byte DRC_GET_GPSDATA_12BYTE = 0x10;
        public const byte DRC_GET_GPSDATA_13BYTE = 0x11;
        public const byte DRC_READ_EEPROM_MCU = 0x12;
        public const byte DRC_READ_EEPROM_0 = 0x13;
        public const byte DRC_READ_EEPROM_1 = 0x14;
        public const byte DRC_READ_EEPROM_2 = 0x15;
        public const byte DRC_READ_EEPROM_3 = 0x16;
        public const byte DRC_SET_SERIAL_SECURITY = 0x90;

        /// <summary>
        /// Members alias the DRC_READ_EEPROM_ constants, and the DWC_WRITE_EEPROM_ constants use
        /// the same five values 0x12 to 0x16. One EEPROM value cast to byte therefore matches
        /// either the read or the write sub-command, depending on the group byte.
        /// </summary>
        public enum EEPROM
        {
            MCU = DRC_READ_EEPROM_MCU,
            EEPROM0 = DRC_READ_EEPROM_0,
            EEPROM1 = DRC_READ_EEPROM_1,
            EEPROM2 = DRC_READ_EEPROM_2,
            EEPROM3 = DRC_READ_EEPROM_3,
        }
        #endregion

        #region Data Write Command Constants
        public const byte DATA_WRITE_COMMAND = 0x40;
        public const byte DWC_CHANGE_CONFIGURABLE_FIELDS = 0x09;
        public const byte DWC_CHANGE_MESSAGE_INTERFACE_PARAMS = 0x10;
        public const byte DWC_WRITE_EEPROM_MCU = 0x12;
        public const byte DWC_WRITE_EEPROM_0 = 0x13;
        public const byte DWC_WRITE_EEPROM_1 = 0x14;
        public const byte DWC_WRITE_EEPROM_2 = 0x15;
        public const byte DWC_WRITE_EEPROM_3 = 0x16;
        public const byte DWC_REQUEST_PERFORM_COMMAND = 0x17;

        /// <summary>
        /// Each member is a separate bit, so several requests can be OR'ed into one byte; for
        /// example, EVENT_1_ON | EVENT_2_OFF is 0x04 | 0x20 = 0x24. Without a Flags attribute,
        /// ToString on such a combination prints the number (36).
        /// </summary>
        public enum RequestPerformCommandFields
        {
            EMERGENCY_ON = 0x01,
            EMERGENCY_OFF = 0x02,
            EVENT_1_ON = 0x04,
            EVENT_1_OFF = 0x08,
            EVENT_2_ON = 0x10,
            EVENT_2_OFF = 0x20,
            EVENT_3_ON = 0x40,
            EVENT_3_OFF = 0x80
        }

        /// <summary>
        /// Single bits from 0x80 down to 0x08 that can be OR'ed together; the low three bits have
        /// no member.
        /// </summary>
        public enum MessagingInterfaceParameters
        {
            DEBUG_OUTPUT = 0x80,
            PASSTHRU_MODE = 0x40,
            AT_COMMANDS = 0x20,
            OVERWRITE_QUEUE = 0x10,
            BROADCAST_GPS = 0x08,
        }
        #endregion

        #region Voice Command Constants
        public const byte VOICE_COMMAND = 0x55;
        public const byte VC_CALL_INIT = 0x10;
        public const byte VC_CALL_TERMINATE = 0x11;
        public const byte VC_DTMF_TONE = 0x12;
        public const byte VC_REQUEST_CALL_STATE = 0x20;
        public const byte VC_ADJUST_VOLUME = 0x30;

        /// <summary>
        /// Apart from UNKNOWN (0xFF), every value is a single bit. getCallState also returns
        /// UNKNOWN for any undefined code.
        /// </summary>
        public enum CallState
        {
            IDLE = 0x01,
            DIALING = 0x04,
            CONNECTED = 0x08,
            RINGING = 0x10,
            BUSY = 0x40,
            UNKNOWN = 0xFF,
        }
        /// <summary>
        /// The byte is widened to int because Enum.IsDefined throws ArgumentException when the
        /// value's type differs from the enum's underlying int type. Example: 0x08 gives CONNECTED,
        /// while 0x02 is not defined and gives UNKNOWN.
        /// </summary>
        public static CallState getCallState(byte code)
        {
            if (Enum.IsDefined(typeof(CallState), (int)code))
            {
                return (CallState)code;
            }
            return CallState.UNKNOWN;
        }
        private static string getCallStateString(CallState callState)
        {
            switch (callState)
            {
                case CallState.IDLE:
                    return "System is Idle";
                case CallState.DIALING:
                    return "A voice call is being dialed";
                case CallState.CONNECTED:
                    return "A voice call is currently active";
                case CallState.RINGING:
                    return "An incoming call is ringing";
                case CallState.BUSY:
                    return "A data transmission is being handled";
                default:
                    return "Unknown call state";
            }
        }
        #endregion

        #region PTT Command Constants
        /// <summary>
        /// Sub-commands run from 0x00 to 0x11 without gaps.
        /// </summary>
        public const byte PTT_COMMAND = 0x68;
        public const byte PTT_DEVICE_MODE_SET = 0x00;
        public const byte PTT_DEVICE_MODE_GET = 0x01;
        public const byte PTT_GROUP_STATUS = 0x02;
        public const byte PTT_REQUEST_TALK_GROUP_FLOOR = 0x03;
        public const byte PTT_RELEASE_TALK_GROUP_FLOOR = 0x04;
        public const byte PTT_TALK_GROUP_LISTEN = 0x05;
        public const byte PTT_TALK_GROUP_FLOOR_ACCESS_CHANGE = 0x06;
        public const byte PTT_TALK_TRIGGER_ENABLE = 0x07;
        public const byte PTT_GROUP_STATUS_CHANGE = 0x08;
        public const byte PTT_TRANSCEIVER_NAME = 0x09;
        public const byte PTT_TRANSCEIVER_NAME_CHANGE = 0x0A;
        public const byte PTT_TALKER_POSITION = 0x0B;
        public const byte PTT_TALKER_POSITION_CHANGE = 0x0C;
        public const byte PTT_REGISTRATION_FORCE = 0x0D;
        public const byte PTT_SCANNING_START = 0x0E;
        public const byte PTT_SCANNING_STOP = 0x0F;
        public const byte PTT_GROUP_VOICE_START = 0x10;
        public const byte PTT_GROUP_VOICE_STOP = 0x11;
        #endregion

        public const byte MESSAGE_NOTIFICATION = 0x11;
        public const byte MN_NEW_MESSAGE = 0xE0;
        /// <summary>
        /// 0x65 is also VOICE_NOTIFICATION, and 0x10 and 0x11 repeat values from MESSAGE_COMMAND,
        /// so these only identify a notification after the group byte is known.
        /// </summary>
        public const byte MN_CONFIG_FIELDS_REMOTE_CHANGE = 0x65;
        public const byte MN_TRANSMIT_COMPLETION = 0x10;
        public const byte MN_POS_TRANSMIT_COMPLETION = 0x11;



        #region Voice Notification Constants
        public const byte VOICE_NOTIFICATION = 0x65;
        public const byte VN_CALL_STATE_CHANGE = 0x40;
        #endregion


        #region Phonebook Constants
        /// <summary>
        /// The three sub-commands run from 0x00 to 0x02.
        /// </summary>
        public const byte PB_COMMAND = 0x56;
        public const byte PB_DIRECTORY_INFO_GET = 0x00;
        public const byte PB_DIRECTORY_ENTRY_GET = 0x01;
        public const byte PB_METADATA_GET = 0x02;
        #endregion

        #region PhonebookNotification Constants
        //chanID, directoryPage, Destinations, directoryLocation

        public enum PBEntryPriority
        {
            /// <summary>
            /// DEFAULT is 0, so a zero-initialized priority equals DEFAULT.
            /// </summary>
            DEFAULT = 0x00,
            EMERGENCY = 0x01,
            ATS = 0x02,
            AOC = 0x03,
            AAC = 0x04
        }
        #endregion

        //phonebookStart, phonebookSlotLength, phonebookNameLength, phonebookNumberLength, phonebookEntryCount
        public const int PHONEBOOK_START_ADDR = 5120;
        public const int PHONEBOOK_SLOT_LENGTH = 38;//(CHANID below) + (direcotry page below) + 2 destinations locations (which are skipped) + name + number
        public const int PHONEBOOK_NAME_LENGTH = 18;
        public const int PHONEBOOK_NUMBER_LENGTH = 20;
        public const int PHONEBOOK_SIZE = 20;
        #endregion

        #endregion

        #region Device types
        [Serializable]
        public enum DeviceType {
            /// <summary>
            /// Values are explicit, so stored numbers keep their meaning if members are reordered.
            /// GetSerialConversation handles ObdeNo, SkyNode, NewSkyNode, PTTSkyNode and RC6000AS,
            /// and throws for the rest.
            /// </summary>
            Unknown = 0,
            SkyNode = 1,
            NewSkyNode = 2,
            PTTSkyNode = 3,
            ObdeNo = 4,
            ENode = 5,
            RC6000AS=6
        };
        #endregion

        #region System constants
        public enum ProtocolVersion
        {
            /// <summary>
            /// x0100 equals the 0x100 default of DeviceDetails.ProtocolVersion, which is stored as
            /// a ushort rather than as this enum, so comparisons need a cast.
            /// </summary>
            x0100 = 0x0100,
            x0101 = 0x0101,
            x0102 = 0x0102,
            x0103 = 0x0103
        };

        /// <summary>
        /// Values are not sequential: Emergency is 15 but is listed after 129.
        /// </summary>
        public enum SkyNodeOpMode
        {
            Normal = 0,
            Secondary = 1,
            LowPower = 128,
            Heartbeat = 129,
            Emergency = 15
        }

        /// <summary>
        /// These equal USBSpeed.SkyNodeSlow and USBSpeed.Slow, and getBaudRate returns them for
        /// those two members.
        /// </summary>
        public const int SKYNODE_BAUD = 19200;
        public const int OBDENO_BAUD = 115200;

        #endregion

        #region Responses
        public enum RESPONSE_STATUS
        {
            /// <summary>
            /// OK is 0, so default(RESPONSE_STATUS) is OK.
            /// </summary>
            OK = 0x00,
            NOT_READY = 0x01,
            ARGUMENT_ERROR = 0x02,
            ERROR = 0x03
        }

        public enum NAKReasonCode
        {
            /// <summary>
            /// MessageTooLong is 0 and the other members are single bits.
            /// </summary>
            MessageTooLong = 0x00,
            CRCMismatch = 0x02,
            MessageUnrecognized = 0x04,
            MessageIncomplete = 0x08
        }
        #endregion

        #region Directory Listings
        public enum Directory
        {
            /// <summary>
            /// None (0xFF) is what DirectoryForFile returns when a file type has no directory.
            /// </summary>
            Log = 0x01,
            Config = 0x02,
            Firmware = 0x03,
            Trace = 0x04,
            Phonebook = 0x10,
            None = 0xFF,
        }

        /// <summary>
        /// Firmware, Config and Phonebook map to their own directories. Log, and any value outside
        /// the listed cases, falls through to None.
        /// </summary>
        public static Directory DirectoryForFile(DeviceFile.FileType type)
        {
            switch (type)
            {
                case DeviceFile.FileType.Firmware:
                    return Directory.Firmware;
                case DeviceFile.FileType.Config:
                    return Directory.Config;
                case DeviceFile.FileType.Phonebook:
                    return Directory.Phonebook;
                case DeviceFile.FileType.Log:
                default:
                    return Directory.None;
            }
        }
        #endregion

        /// <summary>
        /// Example: USBSpeed.High gives 921600. Any value outside the five members, such as
        /// (USBSpeed)0, falls out of the switch and gives SKYNODE_BAUD, 19200.
        /// </summary>
        public static int getBaudRate(USBSpeed speed)
        {
            switch (speed)
            {
                case USBSpeed.SkyNodeSlow:
                    return SKYNODE_BAUD;
                case USBSpeed.Slow:
                    return OBDENO_BAUD;
                case USBSpeed.High:
                    return 921600;
                case USBSpeed.Super:
                    return 1200000;
                case USBSpeed.Bootloader:
                    return 57600;
            }
            return SKYNODE_BAUD;
        }

        /// <summary>
        /// Start is 0, so default(WifiTestMode) is Start.
        /// </summary>
        public enum WifiTestMode
        {
            Start = 0x00,
            Stop = 0x01
        }
    }
}
