/*
 * Each conversation issues a device command, waits for the reply, and then casts Response to the
 * one response type it expects. If the reply is missing or of the wrong type, the cast gives null
 * and RunConversation returns false. Otherwise the response fields are copied into the
 * conversation's own properties for the caller to read after Run. The EEPROM read splits a single
 * returned buffer into one block per requested location. The SBD issue runs a message status query
 * as a sub-conversation once it has a message ID, and exposes a Waiting flag that clears when the
 * wait ends.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvarex.Common.SkyNode
{
    public class EEPROMReadConversation : ConversationBase
    {
        /// <summary>
        /// addresses and lengths are parallel lists: entry i of each describes one location, and
        /// RunConversation slices the reply in that order using lengths alone.
        /// </summary>
        List<int> addresses;
        List<int> lengths;
        List<byte[]> dataRead;
        bool responseStatus;
        DeviceConstants.EEPROM eepromSource;

        public List<byte[]> DataRead
        {
            get { return dataRead; }
        }

        public bool ResponseStatus
        {
            get { return responseStatus; }
        }

        public EEPROMReadConversation(DeviceConstants.EEPROM source)
        {
            eepromSource = source;
            addresses = new List<int>();
            lengths = new List<int>();
            dataRead = new List<byte[]>();
        }

        /// <summary>
        /// The caller's lists are stored by reference, so later AddLocationToRead calls append to
        /// the caller's own lists.
        /// </summary>
        public EEPROMReadConversation(DeviceConstants.EEPROM source, List<int> addresses, List<int> lengths)
        {
            eepromSource = source;
            this.addresses = addresses;
            this.lengths = lengths;
            dataRead = new List<byte[]>();
        }

        public bool AddLocationToRead(int address, int length)
        {
            // The 206 limit applies to each location on its own, not to the sum of all of them. A
            // refused location leaves both lists unchanged.
            if (length > 206)
                return false;

            addresses.Add(address);
            lengths.Add(length);
            return true;
        }


        protected override bool RunConversation()
        {
            IssueCommand(new EEPROMReadCommand(eepromSource, addresses, lengths));
            WaitForResponse(10000, 0, false);

            byte[] allData;
            int accumulatedLength;

            // An MCU source expects the MCU response type, and every other source expects the
            // external one. A mismatch returns false with DataRead empty and ResponseStatus false.
            if (eepromSource == DeviceConstants.EEPROM.MCU)
            {
                EEPROMReadMCUResponse mcuResponse = Response as EEPROMReadMCUResponse;
                if (mcuResponse == null)
                    return false;

                responseStatus = mcuResponse.ReadSuccess;
                allData = mcuResponse.EEPROMData;
            }
            else
            {
                EEPROMReadExternalResponse extResponse = Response as EEPROMReadExternalResponse;
                if (extResponse == null)
                    return false;

                responseStatus = extResponse.ReadSuccess;
                allData = extResponse.EEPROMData;
            }

            // Break down the data into individual blocks
            accumulatedLength = 0;
            // Example: lengths {4, 10} with 12 bytes returned gives chunk 0 = bytes 0–3 and chunk
            // 1 = min(10, 8) = 8 bytes (4–11). When the data runs out first, the loop stops, so
            // DataRead can hold fewer blocks than lengths.
            for (int i = 0; i < lengths.Count; i++)
            {
                if (accumulatedLength >= allData.Length)
                    break;

                int chunkLength = Math.Min(lengths[i], allData.Length - accumulatedLength);
                byte[] dataChunk = new byte[chunkLength];
                Array.Copy(allData, accumulatedLength, dataChunk, 0, chunkLength);

                dataRead.Add(dataChunk);

                accumulatedLength += chunkLength;
            }

            // Returns true whenever the reply had the right type, even if ReadSuccess was false,
            // so callers must check ResponseStatus as well.
            return true;
        }
    }

    internal class EEPROMWriteConversation : ConversationBase
    {
        List<int> addresses;
        List<byte[]> data;
        DeviceConstants.EEPROM target;
        bool writeSuccess;
        string responseStatus;

        public bool WriteSuccess
        {
            get { return writeSuccess; }
        }

        public string ResponseStatus
        {
            get { return responseStatus; }
        }

        public EEPROMWriteConversation(DeviceConstants.EEPROM target, List<int> addresses, List<byte[]> data)
        {
            this.target = target;
            this.addresses = addresses;
            this.data = data;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new EEPROMWriteCommand(target, addresses, data));
            WaitForResponse(10000, 0, false);

            EEPROMWriteResponse resp = Response as EEPROMWriteResponse;
            if (resp == null)
                return false;

            // A false WriteSuccess still returns true. The device's status text is kept in
            // ResponseStatus for the caller.
            writeSuccess = resp.WriteSuccess;
            responseStatus = resp.ResponseStatus;
            return true;
        }
    }

    internal class IssueSBDConversation : ConversationBase
    {
        DeviceConstants.SBDExtraInfo extraInfo;
        byte[] payload;
        string messageStatus;
        ushort? messageID;


        public bool Waiting
        {
            get { return waiting; }
        }

        /// <summary>
        /// Starts true at construction, so Waiting reads true even before RunConversation is
        /// called.
        /// </summary>
        private bool waiting = true;

        public IssueSBDConversation(byte[] payload, DeviceConstants.SBDExtraInfo extraInfo)
        {
            this.payload = payload;
            this.extraInfo = extraInfo;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new IssueSBDCommand(payload, extraInfo));
            try
            {
                WaitForResponse(10000, 0, false);
            }
            catch (Exception)
            {
                // Waiting is cleared before the exception is rethrown, so anything polling Waiting
                // is not left blocked by a failed wait.
                waiting = false;
                throw;
            }
            waiting = false;
            IssueSBDResponse resp = Response as IssueSBDResponse;
            
            if (resp == null)
                return false;

            messageStatus = resp.ResponseStatus;
            messageID = resp.MessageID;

            var subConversation = new QueryMessageStatusConversation(messageID.Value);
            // The sub-conversation's result is only logged below. Neither its return value nor its
            // status is stored on this conversation.
            RunSubConversation(subConversation);

            Logger.Debug("Message ID {0} status immediately after issue message response: {1}",
                messageID,
                subConversation.MessageStatus);


            return true;
        }

        public string MessageStatus
        {
            get { return messageStatus; }
        }

        public ushort? MessageID
        {
            get { return messageID; }
        }
    }

    internal class QueryForNewMessagesConversation : ConversationBase
    {
        protected override bool RunConversation()
        {
            IssueCommand(new QueryForNewMessagesCommand());
            // This query waits with a shorter value than the other conversations pass (200,
            // against 500 and 10000).
            WaitForResponse(200, 0, false);

            QueryForNewMessagesResponse resp = Response as QueryForNewMessagesResponse;

            if (resp == null)
                return false;

            numMessages = resp.NumMessages;

            return true;
        }

        public int NumMessages
        {
            get { return numMessages; }
        }


        private int numMessages;
    }

    internal class QueryForNextMessageConversation : ConversationBase
    {
        protected override bool RunConversation()
        {
            IssueCommand(new QueryForNextMessageCommand());
            WaitForResponse(500, 0, false);

            QueryForNextMessageResponse resp = Response as QueryForNextMessageResponse;

            if (resp == null)
                return false;

            // Every response field is copied as-is. TimeStamp should be read together with
            // TimeStampValid.
            NumberOfMessages = resp.NumberOfMessages;
            CCB = resp.CCB;
            TimeStamp = resp.TimeStamp;
            TimeStampValid = resp.TimeStampValid;
            Message = resp.Message;

            return true;
        }

        public byte NumberOfMessages { get; set; }
        public byte CCB { get; set; }
        public DateTime TimeStamp { get; set; }
        public bool TimeStampValid { get; set; }
        public string Message { get; set; }
    }

    internal class QueryMessageStatusConversation : ConversationBase
    {
        /// <summary>
        /// The ID is the one IssueSBDConversation gets back in the issue response.
        /// </summary>
        public QueryMessageStatusConversation(ushort messageID)
        {
            this.messageID = messageID;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new QueryMessageStatusCommand(messageID));
            WaitForResponse(10000, 0, false);

            QueryMessageStatusResponse resp = Response as QueryMessageStatusResponse;

            if (resp == null)
                return false;

            messageStatus = resp.ResponseStatus;

            return true;
        }

        public string MessageStatus
        {
            get { return messageStatus; }
        }

        private ushort messageID;
        private string messageStatus;
    }
}
