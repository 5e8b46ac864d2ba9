/*
 * Cuts complete frames out of a receive buffer and turns each one into a typed reply or
 * notification. ResponseExists scans the buffer for a start byte and uses the length field to
 * decide whether a whole frame is present. Create handles replies, and CreateNotification handles
 * unsolicited frames. Both look up a factory by a key made from the class and code bytes. Each
 * reply and notification map is filled once by the static constructor and may be extended or
 * overridden later through Register and RegisterNotification. Each factory gets the frame bytes
 * and the protocol version.
 */
namespace Calvarex.Common.DeviceAPI
{
    using Calvarex.Common.LFA;
    using Calvarex.Common.NewSkyNode;
    using Calvarex.Common.ObdeNo;
    using Calvarex.Common.RC6000AS;
    using Calvarex.Common.SkyNode;
    using Calvarex.Common.SkyNodePTT;
    using Calvarex.Common.Utilities;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Finds frames in received bytes and turns them into responses and notifications by their
    /// class and code bytes. Replies start with ACK or NAK; unsolicited notifications start with
    /// ATTN or SKYNODE_ATTN. A device family adds its own types with Register and
    /// RegisterNotification.
    /// </summary>
    public static class ResponseFactory
    {
        /// <summary>
        /// Maps Key(class, code) to the factory for reply frames. A later registration for the same
        /// key replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<int, Func<byte[], ushort, Response>> responses = new Dictionary<int, Func<byte[], ushort, Response>>();
        /// <summary>
        /// Kept apart from responses, so one class and code can have both a reply type and a
        /// notification type.
        /// </summary>
        private static readonly Dictionary<int, Func<byte[], ushort, Notification>> notifications = new Dictionary<int, Func<byte[], ushort, Notification>>();

        /// <summary>
        /// Runs once, before the factory is first used, so these defaults exist before any lookup.
        /// </summary>
        static ResponseFactory()
        {
            Register(DeviceConstants.SHARED_COMMAND_HEX20, DeviceConstants.SH2_REQUEST_PROTOCOL_VERSION, (b, v) => new RequestProtocolVersionResponse(b));
            Register(DeviceConstants.SHARED_COMMAND_HEX20, DeviceConstants.SH2_REQUEST_DEVICE_INFO, (b, v) => new RequestDeviceInformationResponse(b));
            Register(DeviceConstants.SHARED_COMMAND_HEXC0, DeviceConstants.SHC_REBOOT, (b, v) => new SystemResetResponse(b));

            Register(DeviceConstants.DATA_READ_COMMAND, DeviceConstants.DRC_GET_SYSTEM_INFO, (b, v) => new RequestSystemInformationResponse(b));
            Register(DeviceConstants.DATA_READ_COMMAND, DeviceConstants.DRC_GET_SYSTEM_STATUS, (b, v) => new RequestSystemStatusResponse(b));
            Register(DeviceConstants.DATA_READ_COMMAND, DeviceConstants.DRC_GET_SKYNODE_CAPABILITIES, (b, v) => new RequestCapabilitiesResponse(b));
            Register(DeviceConstants.DATA_READ_COMMAND, DeviceConstants.DRC_GET_GPSDATA_12BYTE, (b, v) => new RequestGPSDataResponse(b));
            Register(DeviceConstants.DATA_READ_COMMAND, DeviceConstants.DRC_READ_EEPROM_MCU, (b, v) => new EEPROMReadMCUResponse(b));
            Register(DeviceConstants.DATA_WRITE_COMMAND, DeviceConstants.DWC_CHANGE_MESSAGE_INTERFACE_PARAMS, (b, v) => new RequestChangeMessagingParametersResponse(b));
            Register(DeviceConstants.DATA_WRITE_COMMAND, DeviceConstants.DWC_REQUEST_PERFORM_COMMAND, (b, v) => new RequestToPerformCommandResponse(b));
            // Registers a write reply for every code in the inclusive range. It also registers an
            // external read reply for each code except the one equal to DRC_READ_EEPROM_MCU, which
            // keeps the MCU read type set above.
            for (byte code = DeviceConstants.DWC_WRITE_EEPROM_MCU; code <= DeviceConstants.DWC_WRITE_EEPROM_3; code++)
            {
                if (code != DeviceConstants.DRC_READ_EEPROM_MCU)
                    Register(DeviceConstants.DATA_READ_COMMAND, code, (b, v) => new EEPROMReadExternalResponse(b));
                Register(DeviceConstants.DATA_WRITE_COMMAND, code, (b, v) => new EEPROMWriteResponse(b));
            }
            // Every code in the inclusive SBD range shares one response type.
            for (byte code = DeviceConstants.SBD_ISSUE_PLAIN; code <= DeviceConstants.SBD_ISSUE_GPS_TIME_LOCATION_IOSTATUS; code++)
            {
                Register(DeviceConstants.SBD_COMMAND, code, (b, v) => new IssueSBDResponse(b));
            }
            Register(DeviceConstants.MESSAGE_COMMAND, DeviceConstants.MC_QUERY_MESSAGE_SEND_STATUS, (b, v) => new QueryMessageStatusResponse(b));
            Register(DeviceConstants.MESSAGE_COMMAND, DeviceConstants.MC_QUERY_FOR_NEW_MESSAGES, (b, v) => new QueryForNewMessagesResponse(b));
            Register(DeviceConstants.MESSAGE_COMMAND, DeviceConstants.MC_QUERY_FOR_NEXT_MESSAGE, (b, v) => new QueryForNextMessageResponse(b));
            Register(DeviceConstants.VOICE_COMMAND, DeviceConstants.VC_CALL_INIT, (b, v) => new RequestVoiceCallResponse(b));
            Register(DeviceConstants.VOICE_COMMAND, DeviceConstants.VC_CALL_TERMINATE, (b, v) => new TerminateVoiceCallResponse(b));
            Register(DeviceConstants.VOICE_COMMAND, DeviceConstants.VC_DTMF_TONE, (b, v) => new RequestDTMFToneResponse(b));
            Register(DeviceConstants.VOICE_COMMAND, DeviceConstants.VC_REQUEST_CALL_STATE, (b, v) => new RequestCallStateResponse(b));
            Register(DeviceConstants.VOICE_COMMAND, DeviceConstants.VC_ADJUST_VOLUME, (b, v) => new RequestAdjustVolumeResponse(b));
            // Notifications are created only through CreateNotification, never by Create.
            RegisterNotification(DeviceConstants.MESSAGE_NOTIFICATION, DeviceConstants.MN_NEW_MESSAGE, (b, v) => new NewMessageNotification(b));
            RegisterNotification(DeviceConstants.MESSAGE_NOTIFICATION, DeviceConstants.MN_TRANSMIT_COMPLETION, (b, v) => new MessageTransmitCompleteNotification(b));

            Register(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_GET_TARGET_PARAM, (b, v) => new GetTargetParamResponse(b));
            Register(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_BAUD_RATE, (b, v) => new BaudRateResponse(b));
            Register(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_OPERATIONAL_MODE, (b, v) => new OperationalModeResponse(b));
            Register(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_POWER_STATE, (b, v) => new GetPowerStateResponse(b));
            Register(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_POWER_DOWN, (b, v) => new PowerDownResponse(b));
            Register(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_SEND_IMU_COMMAND, (b, v) => new IMUResponse(b));

            Register(DeviceConstants.FILE_COMMAND, DeviceConstants.FC_GET_DIR, (b, v) => new GetDirectoryListingResponse(b));
            Register(DeviceConstants.FILE_COMMAND, DeviceConstants.FC_WRITE_FILE, (b, v) => new WriteFileResponse(b));
            Register(DeviceConstants.FILE_COMMAND, DeviceConstants.FC_READ_FILE, (b, v) => new ReadFileResponse(b));
            Register(DeviceConstants.FILE_COMMAND, DeviceConstants.FC_OPEN_FILE, (b, v) => new OpenFileResponse(b));
            Register(DeviceConstants.FILE_COMMAND, DeviceConstants.FC_CLOSE_FILE, (b, v) => new CloseFileResponse(b));
            Register(DeviceConstants.FILE_COMMAND, DeviceConstants.FC_DELETE_FILE, (b, v) => new DeleteFileResponse(b));
            Register(DeviceConstants.FILE_COMMAND, DeviceConstants.FC_DISK_STATUS, (b, v) => new DiskStatusResponse(b));
            Register(DeviceConstants.FILE_COMMAND, DeviceConstants.FC_SYNC, (b, v) => new SyncFileSystemResponse(b));
            Register(DeviceConstants.FILE_COMMAND, DeviceConstants.FC_REQ_CRC, (b, v) => new CalcFileCRCResponse(b));
            Register(DeviceConstants.FILE_COMMAND, DeviceConstants.FC_COMMIT, (b, v) => new CommitFileResponse(b));

            Register(DeviceConstants.CDU_COMMAND_HEX30, DeviceConstants.CDU_DISPLAY_UPDATE, (b, v) => new CDUDisplayUpdateResponse(b));
            Register(DeviceConstants.CDU_COMMAND_HEX30, DeviceConstants.CDU_DISPLAY_CONFIG, (b, v) => new CDUDisplayConfigurationResponse(b));
            Register(DeviceConstants.CDU_COMMAND_HEX30, DeviceConstants.CDU_KEY_EVENT, (b, v) => new CDUKeyEventResponse(b));
            // Same class and code as the key event reply above, but stored in the notification
            // map, so the two do not clash.
            RegisterNotification(DeviceConstants.CDU_COMMAND_HEX30, DeviceConstants.CDU_KEY_EVENT, (b, v) => new CDUKeyNotification(b));

            Register(DeviceConstants.PB_COMMAND, DeviceConstants.PB_DIRECTORY_INFO_GET, (b, v) => new RequestPhonebookDirectoryInfoResponse(b));
            Register(DeviceConstants.PB_COMMAND, DeviceConstants.PB_DIRECTORY_ENTRY_GET, (b, v) => new RequestPhonebookEntryResponse(b));

            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_DEVICE_MODE_SET, (b, v) => new RequestPTTDeviceModeSetResponse(b));
            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_DEVICE_MODE_GET, (b, v) => new RequestPTTDeviceModeGetResponse(b));
            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_GROUP_STATUS, (b, v) => new RequestPTTGroupStatusResponse(b));
            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_REQUEST_TALK_GROUP_FLOOR, (b, v) => new RequestPTTRequestTalkGroupFloorResponse(b));
            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_RELEASE_TALK_GROUP_FLOOR, (b, v) => new RequestPTTReleaseTalkGroupFloorResponse(b));
            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_TALK_GROUP_LISTEN, (b, v) => new RequestPTTTalkGroupListenResponse(b));
            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_TRANSCEIVER_NAME, (b, v) => new RequestPTTTransceiverNameResponse(b));
            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_TALKER_POSITION, (b, v) => new RequestPTTTalkerPositionResponse(b));
            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_REGISTRATION_FORCE, (b, v) => new RequestPTTRegistrationForceResponse(b));
            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_SCANNING_START, (b, v) => new RequestPTTScanningStartResponse(b));
            Register(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_SCANNING_STOP, (b, v) => new RequestPTTScanningStopResponse(b));
            // These PTT notifications use the command class itself rather than a separate
            // notification class.
            RegisterNotification(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_TALK_GROUP_FLOOR_ACCESS_CHANGE, (b, v) => new PTTTalkFloorChangeNotification(b));
            RegisterNotification(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_GROUP_STATUS_CHANGE, (b, v) => new PTTGroupStatusChangeNotification(b));
            RegisterNotification(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_TRANSCEIVER_NAME_CHANGE, (b, v) => new PTTTransceiverNameChangeNotification(b));
            RegisterNotification(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_TALKER_POSITION_CHANGE, (b, v) => new PTTTalkerPositionChangeNotification(b));
            RegisterNotification(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_GROUP_VOICE_START, (b, v) => new PTTGroupVoiceStartNotification(b));
            RegisterNotification(DeviceConstants.PTT_COMMAND, DeviceConstants.PTT_GROUP_VOICE_STOP, (b, v) => new PTTGroupVoiceStopNotification(b));
        }

        /// <summary>
        /// Sets the response type made for replies with this class and code.
        /// </summary>
        public static void Register(byte commandClass, byte commandCode, Func<byte[], ushort, Response> create)
        {
            // Locked because registrations can happen while other threads are reading the map in
            // Create.
            lock (responses)
            {
                responses[Key(commandClass, commandCode)] = create;
            }
        }

        /// <summary>
        /// Sets the notification type made for unsolicited frames with this class and code.
        /// </summary>
        public static void RegisterNotification(byte commandClass, byte commandCode, Func<byte[], ushort, Notification> create)
        {
            lock (notifications)
            {
                // The last notification registration for a key wins.
                notifications[Key(commandClass, commandCode)] = create;
            }
        }

        /// <summary>
        /// Looks for the first complete frame in the buffer. A frame needs at least its header; its
        /// length is the big-endian payload length at offsets 3 and 4 plus header and CRC. Behind
        /// an incomplete frame, a later one is taken only if its CRC passes, so bytes inside a
        /// frame still arriving are not mistaken for a frame of their own.
        /// </summary>
        public static bool ResponseExists(List<byte> buffer, out int start, out int count)
        {
            // Both outputs are zero whenever false is returned.
            start = count = 0;
            bool incompleteBefore = false;
            // Needs the header in the buffer, because the length is read from offsets 3 and 4.
            for (int i = 0; i + DeviceConstants.HEADER_LENGTH <= buffer.Count; i++)
            {
                byte type = buffer[i];
                // Bytes that are not one of the four start bytes are skipped one at a time.
                if (type == DeviceConstants.ACK || type == DeviceConstants.NAK ||
                    type == DeviceConstants.ATTN || type == DeviceConstants.SKYNODE_ATTN)
                {
                    // Example: length bytes 0x00 0x06 with the 5-byte header and 2-byte CRC give 6
                    // + 5 + 2 = 13 bytes.
                    int length = (buffer[i + 3] << 8) + buffer[i + 4] + DeviceConstants.HEADER_LENGTH + DeviceConstants.CRC_LENGTH;
                    // The candidate runs past the buffer end, so every later candidate must prove
                    // itself by its CRC.
                    if (buffer.Count < i + length)
                    {
                        incompleteBefore = true;
                    }
                    else if (!incompleteBefore || Util.getCrc(buffer, i, i + length - 2) == (buffer[i + length - 2] << 8) + buffer[i + length - 1])
                    {
                        start = i;
                        count = length;
                        return true;
                    }
                }
            }
            // No complete frame has been found yet, so the buffer is left as it is.
            return false;
        }

        /// <summary>
        /// Makes the response for a reply frame: a NAKResponse for a NAK, a KeepAliveResponse for
        /// the keep-alive class, the registered type for its class and code, else a plain Response.
        /// Returns null for a frame that is not a reply.
        /// </summary>
        public static Response Create(byte[] bytes, ushort protocolVersion)
        {
            // Checked before the start byte, so a keep-alive class frame becomes a
            // KeepAliveResponse whatever its first byte is.
            if (bytes[1] == DeviceConstants.KEEP_ALIVE)
            {
                return new KeepAliveResponse(bytes);
            }
            if (bytes[0] == DeviceConstants.NAK)
            {
                return new NAKResponse(bytes);
            }
            // ATTN and SKYNODE_ATTN frames end here with null; they are turned into notifications
            // through CreateNotification.
            if (bytes[0] != DeviceConstants.ACK)
            {
                return null;
            }

            Func<byte[], ushort, Response> create;
            lock (responses)
            {
                responses.TryGetValue(Key(bytes[1], bytes[2]), out create);
            }
            // An ACK with no registered type still yields a base Response, with its payload and
            // CRC check available.
            return create == null ? new Response(bytes) : create(bytes, protocolVersion);
        }

        /// <summary>
        /// Makes the notification for an unsolicited frame, or returns null when its class and code
        /// have no registered type.
        /// </summary>
        public static Notification CreateNotification(byte[] bytes, ushort protocolVersion)
        {
            Func<byte[], ushort, Notification> create;
            lock (notifications)
            {
                notifications.TryGetValue(Key(bytes[1], bytes[2]), out create);
            }
            // The start byte is not checked here, so any frame whose class and code are registered
            // becomes a notification.
            return create == null ? null : create(bytes, protocolVersion);
        }

        /// <summary>
        /// Puts the class in the high byte and the code in the low byte. Example: class 0x20 and
        /// code 0x17 give 0x2017, so every pair of bytes gets its own key.
        /// </summary>
        private static int Key(byte commandClass, byte commandCode)
        {
            return (commandClass << 8) | commandCode;
        }
    }
}
