/*
 * Reads identity data from the connected device, choosing the request by Connection.DeviceType.
 * ObdeNo devices get a target-parameter command, while the three SkyNode types and RC6000AS get a
 * system-information request. The reply is cast to the expected response type; any other result
 * makes RunConversation return false and leaves the properties as they were. Other device types
 * throw an IOException instead of returning false.
 */
namespace Calvarex.Common.DeviceAPI
{
    using Calvarex.Common.ObdeNo;
    using Calvarex.Common.SkyNode;
    using Calvarex.Common.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public class GetSerialConversation : ConversationBase
    {
        /// <summary>
        /// These defaults survive for device types that never fill them. ObdeNo sets MacAddress,
        /// Mod and HardwareFeatureList, and only the SkyNode types set ModemIMEI and ModemFirmware.
        /// </summary>
        public List<string> HardwareFeatureList { get; private set; } = new List<string>();
        public string ConfigIdentifierString { get; private set; } = "Unknown";
        public string MacAddress { get; private set; } = "Unknown";
        public string Mod { get; private set; } = "Unknown";
        public string ModemIMEI { get; private set; } = "";
        public string ModemFirmware { get; private set; } = "Unknown";

        public string Serial { get; private set; }
        public string Firmware { get; private set; }
        public string FirmwareMCU3 { get; private set; }
        public string Hardware { get; private set; }
        public uint ConfigIdentifier { get; private set; }
        public uint SvnRevision { get; private set; }

        protected override bool RunConversation()
        {
            if (Connection.DeviceType == DeviceConstants.DeviceType.ObdeNo)
            {
                // Send the command.
                IssueCommand(new GetTargetParamCommand());
                // Wait just a little to make sure that the response returns serial.
                Task.Delay(100).Wait();

                // Wait for the response.
                WaitForResponse(10000);

                // Check to make sure that what came back is a GetTargetParamResponse
                GetTargetParamResponse response = Response as GetTargetParamResponse;
                // The as-cast yields null for a missing or different response, so a mismatched
                // reply is treated as failure instead of throwing.
                if (response == null)
                {
                    return false;
                }
                Serial = response.Serial;
                Firmware = response.Firmware;
                Hardware = response.Hardware;
                HardwareFeatureList = response.FeatureList;
                ConfigIdentifier = response.ConfigIdentifier;
                SvnRevision = response.SVN;
                MacAddress = response.MACAddress;
                Mod = response.Mod;

                // A zero identifier keeps the default "Unknown". Otherwise the high and low 16
                // bits are printed as two numbers joined by a dot; for example, 0x00020005 becomes
                // "2.5".
                if (ConfigIdentifier != 0)
                {
                    ConfigIdentifierString = ((ConfigIdentifier & 0xFFFF0000) >> 16).ToString() + "." + (ConfigIdentifier & 0x0000FFFF);
                }
                // Logged on every successful ObdeNo read, even when the value is still "Unknown".
                Logger.Info("Config Identifier: {0}", ConfigIdentifierString);

                if (!String.IsNullOrEmpty(response.MACAddress))
                {
                    Logger.Debug("MAC Address: {0}", response.MACAddress);
                }

                if (response.SVN != 0)
                {
                    Logger.Debug("SVN Revision: {0}", response.SVN);
                }

                return true;
            }
            else if (Connection.DeviceType == DeviceConstants.DeviceType.SkyNode || Connection.DeviceType == DeviceConstants.DeviceType.NewSkyNode ||
                Connection.DeviceType == DeviceConstants.DeviceType.PTTSkyNode)
            {
                // Send the command.
                IssueCommand(new RequestSystemInformationCommand());

                // Wait for the response.
                WaitForResponse(10000);

                // Check to make sure that what came back is a RequestSystemInformationResponse
                RequestSystemInformationResponse response = Response as RequestSystemInformationResponse;
                // Same failure rule as the ObdeNo branch: a reply of another type returns false.
                if (response == null)
                {
                    return false;
                }
                // SkyNode replies also fill FirmwareMCU3 and both modem fields, and Hardware is
                // taken from the model number.
                Serial = response.SerialNumber;
                Firmware = response.Firmware;
                FirmwareMCU3 = response.FirmwareMCU3;
                Hardware = response.ModelNumber;
                ModemIMEI = response.SateliteIMEI;
                ModemFirmware = response.ModemFirmware;

                return true;
            }
            else if (Connection.DeviceType == DeviceConstants.DeviceType.RC6000AS)
            {
                // Send the command.
                IssueCommand(new RequestSystemInformationCommand());

                // Wait for the response.
                WaitForResponse(10000);

                RequestSystemInformationResponse response = Response as RequestSystemInformationResponse;
                if (response == null)
                {
                    return false;
                }
                // Only serial, firmware and model are copied here, so FirmwareMCU3 stays null and
                // the modem fields keep their defaults.
                Serial = response.SerialNumber;
                Firmware = response.Firmware;
                Hardware = response.ModelNumber;

                return true;
            }
            else
            {
                // Unknown, ENode and any other value reach this branch; it throws instead of
                // returning false, so callers see an exception.
                throw new System.IO.IOException("Invalid device type for GetSerialConversation");
            }
        }
    }
}
