/*
 * Reads device identity and version details by running a GetSerialConversation on the connection,
 * then exposes that conversation's fields as read-only properties. Operation.Run calls
 * RunOperation, which replaces the conversation on every run, and each property reads directly
 * from the latest one. The properties are therefore only usable after Run; before that gsc is null
 * and any property access throws NullReferenceException.
 */
using System.Collections.Generic;
using Calvarex.Common.SkyNode;


namespace Calvarex.Common.DeviceAPI
{
    public class GetSystemInfoOperation : Operation
    {
        #region Private Members
        /// <summary>
        /// Assigned before Run is called on it, so the properties expose whatever the last
        /// conversation holds even when that run failed or threw.
        /// </summary>
        private GetSerialConversation gsc;

        #endregion


        /// <summary>
        /// Create a new GetSystemInfoOperation
        /// </summary>
        /// <param name="callback">The method to call when the operation is completed.</param>
        public GetSystemInfoOperation() : base(null) { }
        public GetSystemInfoOperation(OperationCompletedCallback callback) : base(callback) { }

        #region Properties
        public string Serial
        {
            get
            {
                return gsc.Serial;
            }
        }
        public string Firmware
        {
            get
            {
                return gsc.Firmware;
            }
        }
        public string FirmwareMCU3
        {
            get
            {
                return gsc.FirmwareMCU3;
            }
        }
        public string Mod
        {
            get
            {
                return gsc.Mod;
            }
        }
        public string Hardware
        {
            get { return gsc.Hardware; }
        }

        public uint SvnRevision
        {
            get { return gsc.SvnRevision; }
        }

        public string MacAddress
        {
            get { return gsc.MacAddress; }
        }

        public List<string> HardwareFeatureList
        {
            get { return gsc.HardwareFeatureList; }
        }

        /// <summary>
        /// Config and the two satellite properties expose conversation fields under different
        /// names.
        /// </summary>
        public string Config
        {
            get { return gsc.ConfigIdentifierString; }
        }

        public string SatelliteIMEI
        {
            get { return gsc.ModemIMEI; }
        }

        public string SatelliteFirmware
        {
            get { return gsc.ModemFirmware; }
        }


        #endregion

        #region Operation Methods
        protected override bool RunOperation()
        {
            gsc = new GetSerialConversation();
            return gsc.Run(this.connection);
        }
        #endregion
    }
}
