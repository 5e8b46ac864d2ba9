/*
 * Chooses the device view model for a ConnectionManager by its runtime type, then hands the
 * manager to that view model, which subscribes to its notifications.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.ObdeNo;
using Calvarex.Common.LFA;
using Calvarex.Common.NewSkyNode;
using Calvarex.Common.Utilities;
using Calvarex.Common.SkyNode;
using System;
using Calvarex.Common.SkyNodePTT;

namespace Calvarex.Common.ViewModels
{
    public class DeviceViewModelFactory
    {

        public static DeviceViewModel GetConnectionManagerViewModel(ConnectionManager connectionManager, string connectionName)
        {

            if (connectionManager == null)
            {
                throw new ArgumentNullException("deviceConnectionManager");
            }

            // Stays null when no check below matches, which makes the SetConnectionManager call
            // throw NullReferenceException.
            DeviceViewModel deviceVM = null;

            // The checks are separate ifs, not else-ifs, so a manager matching more than one type
            // gets the view model of the last match.
            if (connectionManager is SkyNodeConnectionManager)
            {
                deviceVM = new SkyNodeViewModel(connectionName);
            }
            if (connectionManager is ObdeNoConnectionManager)
            {
                deviceVM = new ObdeNoViewModel(connectionName);
            }
            if (connectionManager is NewSkyNodeConnectionManager)
            {
                deviceVM = new NewSkyNodeViewModel(connectionName);
            }
            if (connectionManager is PTTSkyNodeConnectionManager)
            {
                deviceVM = new PTTSkyNodeViewModel(connectionName);
            }

            // give the view model the connection manager, and register notifications
            deviceVM.SetConnectionManager(connectionManager);
            return deviceVM;
        }
    }
}
