/*
 * Wraps an LFA connection manager so that, once given an ObdeNo connection, it copies that unit's
 * identity details into read-only properties and raises a change notice for each. SetConnection
 * refuses any other connection type before the base class sees it.
 */
using System;
using System.Collections.Generic;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.LFA;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Runs operations against an ObdeNo unit and offers its identity details.
    /// Kick-started via SetConnection (inherited), which creates a separate async loop.
    /// </summary>
    public class ObdeNoConnectionManager : LFAConnectionManager
    {
        public ObdeNoConnectionManager(DeviceConnection connection) : base(connection)
        { }

        public string ConfigID { get; private set; }
        public uint SvnRevision { get; private set; }
        public string MacAddress { get; private set; }
        public List<string> HardwareFeatureList { get; private set; }
        public string Mod { get; private set; }

        public override void SetConnection(DeviceConnection connection)
        {
            ObdeNoConnection obdeNo = connection as ObdeNoConnection;
            // The type check runs before base.SetConnection, so a wrong type throws without
            // touching the base connection.
            if (obdeNo == null)
            {
                throw new ArgumentException("DeviceConnection must be of type ObdeNoConnection", nameof(connection));
            }
            base.SetConnection(connection);

            // The values are read from the connection once per call, after the base class has
            // taken the connection.
            ConfigID = obdeNo.ConfigIdentifierString;
            SvnRevision = obdeNo.SvnRevision;
            MacAddress = obdeNo.MacAddress;
            HardwareFeatureList = obdeNo.HardwareFeatureList;
            Mod = obdeNo.Mod;
            // Each name must match its property exactly, or bound listeners will not refresh.
            NotifyPropertyChanged("ConfigID");
            NotifyPropertyChanged("SvnRevision");
            NotifyPropertyChanged("MacAddress");
            NotifyPropertyChanged("HardwareFeatureList");
            NotifyPropertyChanged("Mod");
        }
    }
}
