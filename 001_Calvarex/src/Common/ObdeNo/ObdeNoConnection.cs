/*
 * Connects to an ObdeNo unit over a stream. OpenStream always starts the link at Slow speed.
 * QueryTarget sends ESC, then runs the protocol-version and identity conversations and copies
 * their results into DeviceDetails and the properties here. NegotiateHighSpeed depends on the
 * protocol version QueryTarget stores. On newer units it sets a faster baud rate, reopens the
 * stream and queries again, and falls back to Slow if the unit does not answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.LFA;
using Calvarex.Common.Utilities;
using static Calvarex.Common.DeviceAPI.DeviceConstants;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// A connection to an ObdeNo unit. QueryTarget switches the unit into API mode with ESC, then
    /// reads its protocol version and identity.
    /// </summary>
    public class ObdeNoConnection : DeviceConnection
    {
        /// <summary>
        /// Written once at the start of each QueryTarget.
        /// </summary>
        private const byte ESC = 27;

        /// <summary>
        /// QueryTarget sets this field directly rather than through IsOpen, so a successful query
        /// does not raise IsOpenChanged.
        /// </summary>
        protected bool isOpen = false;

        public ObdeNoConnection(Stream stream) : base(stream, null)
        { }

        public override bool IsOpen
        {
            get { return isOpen; }
            set
            {
                // The event fires on every set, even when the value does not change.
                isOpen = value;
                IsOpenChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override event EventHandler IsOpenChanged;

        /// <summary>
        /// These stay at their defaults until a QueryTarget succeeds.
        /// </summary>
        public string ConfigIdentifierString { get; private set; } = "Unknown";
        public uint ConfigIdentifier { get; private set; }
        public uint SvnRevision { get; private set; }
        public string MacAddress { get; private set; } = "Unknown";
        public string Mod { get; private set; } = "Unknown";
        public List<string> HardwareFeatureList { get; private set; } = new List<string>();

        public override void OpenStream()
        {
            // An open link is closed first, so a reopen always starts from a fresh Slow stream.
            if (IsOpen)
            {
                CloseStream(false);
            }
            stream = StreamMethods.OpenStream(USBSpeed.Slow);
        }

        /// <summary>
        /// Units from protocol 0x0104 switch to High speed; if the unit does not answer there, the
        /// link goes back to Slow. Older units stay at Slow.
        /// </summary>
        public override bool NegotiateHighSpeed()
        {
            // For example, a unit reporting 0x0103 stays at Slow, and the method returns true
            // without sending anything.
            if (ProtocolVersion < 0x0104)
            {
                return true;
            }

            SetBaudRateConversation baud = new SetBaudRateConversation(USBSpeed.High);
            // The result of Run is not checked. The stream is reopened at whatever speed the
            // conversation reports in baud.Speed.
            baud.Run(this);
            StreamMethods.CloseStream(false);
            stream = StreamMethods.OpenStream(baud.Speed);
            // The unit must answer a full query at the new speed before it is accepted.
            if (QueryTarget())
            {
                return true;
            }

            // This is the fallback: reopen at Slow and let the query's result decide the return
            // value.
            StreamMethods.CloseStream(false);
            stream = StreamMethods.OpenStream(USBSpeed.Slow);
            return QueryTarget();
        }

        /// <summary>
        /// True when an ObdeNo answers on the stream; its details are then filled in.
        /// </summary>
        public override bool QueryTarget()
        {
            if (Stream == null)
            {
                return false;
            }
            try
            {
                // Sent first, so the unit is in API mode before the version request.
                Stream.WriteByte(ESC);

                RequestProtocolVersionConversation version = new RequestProtocolVersionConversation();
                // Each conversation must succeed in order. The first failure returns false with
                // isOpen left unchanged.
                if (!version.Run(this)) { return false; }
                DeviceDetails.ProtocolVersion = version.ProtocolVersion;

                GetSerialConversation identify = new GetSerialConversation();
                if (!identify.Run(this)) { return false; }
                DeviceDetails.Serial = identify.Serial;
                DeviceDetails.Firmware = identify.Firmware;
                DeviceDetails.Hardware = identify.Hardware;
                ConfigIdentifierString = identify.ConfigIdentifierString;
                ConfigIdentifier = identify.ConfigIdentifier;
                SvnRevision = identify.SvnRevision;
                MacAddress = identify.MacAddress;
                Mod = identify.Mod;
                HardwareFeatureList = identify.HardwareFeatureList;

                Logger.Info("Connection from ObdeNo {0}, with Firmware {1}, Hardware {2}, Protocol {3}.",
                    Serial, Firmware, Hardware, ProtocolVersion.ToString("X4"));
                // Reached only after both conversations have succeeded.
                isOpen = true;
                return true;
            }
            catch (Exception e) when (e is TimeoutException || e is NotSupportedException || e is AggregateException)
            {
                Logger.Info("Did not find an ObdeNo on this Stream ({0}): {1}", Stream.GetDescription(), e.Message);
                return false;
            }
        }

        /// <summary>
        /// This default marks the details as an ObdeNo device before any query fills them in.
        /// </summary>
        protected override DeviceDetails CreateDefaultDeviceDetails()
        {
            return new DeviceDetails
            {
                DeviceType = DeviceConstants.DeviceType.ObdeNo
            };
        }
    }
}
