using System;
using System.Collections.Generic;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.LFA;
using Calvarex.Common.Utilities;
using static Calvarex.Common.DeviceAPI.DeviceConstants;

namespace Calvarex.Common.NewSkyNode
{
	/// <summary>
	/// Interface class for all comms between PFD and NewSkyNode over a DeviceConnection.
	/// Kick-started via SetConnection (inherited), which creates a separate async loop.
	/// </summary>
    public class NewSkyNodeConnectionManager : LFAConnectionManager
    {
        /// <summary>
        /// How many running command timeouts to allow before giving up
        /// </summary>
        public const int MAX_CMD_TIMEOUTS = 5;

        // Cellular IMEI of the attached device
        private string imei = null;
        // Boolean indicating an update to the phonebook is in progress. 
        private bool phonebookUpdateInProgress = false;
        // Representation of the NewSkyNode phonebook
        protected NewSkyNodePhonebook phonebook;
        public NewSkyNodeConnectionManager(DeviceConnection connection) : base (connection)
        { }

        /// <summary>
        /// Timeout appropriate to this module on the Uart
        /// </summary>
        protected override int MaxTimeouts
        {
            get
            {
                return MAX_CMD_TIMEOUTS;
            }
        }

        /// <summary>
        /// Public IMEI property representing the device's cellular IMEI
        /// </summary>
        public string IMEI
        {
            get
            {
                return imei;
            }
            private set
            {
                imei = value;
                NotifyPropertyChanged("IMEI");
            }
        }

        /// <summary>
        /// Public flag indicating whether a phonebook update on the specific serial port/device is in progress or not.
        /// </summary>
        public bool PhonebookUpdateInProgress
        {
            // Setting this flag always raises PropertyChanged, even when the value is unchanged.
            get => phonebookUpdateInProgress;
            internal set
            {
                phonebookUpdateInProgress = value;
                NotifyPropertyChanged("PhonebookUpdateInProgress");
            }
        }

		/// <summary>
		/// Set the DeviceConnection.
		/// </summary>
		/// <param name="connection"></param>
        public override void SetConnection(DeviceConnection connection)
        {
            if (!(connection is NewSkyNodeConnection))
            {
                throw new ArgumentException("DeviceConnection must be of type NewSkyNodeConnection", nameof(connection));
            }
            // The IMEI is copied once, when the connection is set. A later QueryTarget on the
            // connection does not update it.
            base.SetConnection(connection);

            // Store the IMEI within the connection object
            IMEI = (connection as NewSkyNodeConnection).IMEI;
            RequestPhonebook();
        }

        /// <summary>
        /// Queues a walk of the unit's phonebook tree, which then stands in for the phonebook.
        /// </summary>
        public void RequestPhonebook(Operation.OperationCompletedCallback callback = null)
        {
            QueueOperation(new PhonebookListOperation(0, op =>
            {
                phonebook = ((PhonebookListOperation)op).Phonebook;
                callback?.Invoke(op);
            }));
        }

        /// <summary>
        /// API for consumers of this code to get a list of all the entries in the current 
        /// phonebook that has been retrieved from the attached NewSkyNode.
        /// </summary>
        /// <returns>A list of PhonebookEntry instanes from that target.</returns>
        public List<PhonebookEntry> GetPhonebookEntries()
        {
            // Throws if phonebook has never been assigned, because the field starts out null.
            return phonebook.EntriesAsList();
        }
    }
}
