using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;


namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Manages a SkyNode connection by queuing operations on operationQueue for a pumping loop to
    /// carry out. PumpQueues takes a mutex with no wait, so overlapping calls return at once. Each
    /// pass queues repeating commands, runs the next action, and then listens for incoming data.
    /// SBD messages first go into a separate sbdQueue and are moved into operationQueue one at a
    /// time, only while the most recent SBD operation is not still waiting. Cancel stops all action
    /// queues and flags the connection.
    /// </summary>
    public class SkyNodeConnectionManager : ConnectionManager
    {
        // Constants that are unique to SkyNode
        public const int MAX_CMD_TIMEOUTS = 3;

        // Properties
        private bool doKeepAlives;
        private CancellationTokenSource firmwareUpdateCancellationSource;
        /// <summary>
        /// Marked volatile so each pass of the QueueSBDOperation loop rereads the value set by any
        /// caller.
        /// </summary>
        private volatile IssueSBDOperation mostRecentSBDOperation;

        /// <summary>
        /// new hides the base member of the same name. Code holding the base type reads the base
        /// property, not this one.
        /// </summary>
        public new bool UISelected
        {
            get;
            set;
        }

        public override bool DoKeepAlives
        {
            get { return doKeepAlives; }
            set { doKeepAlives = value; }
        }

        protected override int MaxTimeouts
        {
            get { return MAX_CMD_TIMEOUTS; }
        }

        private string satelliteIMEI;
        private string firmwarePOTS;
        /// <summary>
        /// Holds SBD operations until QueueSBDOperation releases them into operationQueue.
        /// </summary>
        private ConcurrentQueue<IssueSBDOperation> sbdQueue = new ConcurrentQueue<IssueSBDOperation>();

        /// <summary>
        /// Typed constructor to create a new SkyNodeConnectionManager
        /// </summary>
        /// <param name="connection">The connection to manage</param>
        public SkyNodeConnectionManager(DeviceConnection connection) : base()
        {
            // SetConnection throws ArgumentException for anything but a SkyNodeConnection, so
            // construction fails with other connection types.
            SetConnection(connection);
        }

        //Main loop to read incoming data from Skynode, Send out queued data (commands)
        //Sends Keep alive if there is nothing else to do

        public override void PumpQueues(CancellationToken? token = null)
        {
            // A zero timeout means a call arriving while another pass runs logs and returns
            // instead of blocking.
            if (!pumpQueuesMutex.WaitOne(0))
            {
                Logger.Debug("PumpQueues mutex is locked");
                return;
            }

            try
            {
                // Check with the queue periodically
                QueueRepeatingCommands(true);
                ExecuteNextAction(token);
                // Listening runs last in each pass, after the next action has been sent.
                JustListenOperation jlo = new JustListenOperation(true, true);
                jlo.Run(this);
            }
            finally
            {
                pumpQueuesMutex.ReleaseMutex();
            }

        }

        public void QueueFirmwareUpdate(FirmwareFileHandler firmwareFile)
        {
            operationQueue.Add(new FirmwareUpdateOperation(firmwareFile));
        }

        public void QueueFirmwareUpdate(FirmwareFileHandler firmwareFile, OperationReportsProgress.OperationProgressChanged callback)
        {
            operationQueue.Add(new FirmwareUpdateOperation(firmwareFile, callback));
        }

        public async Task<bool> QueueSBDOperation(SBDMessage message, Operation.OperationCompletedCallback callback = null)
        {
            // The caller's operation joins the shared sbdQueue. The loop below moves whichever
            // operation is at the head, which may belong to another caller.
            IssueSBDOperation result = new IssueSBDOperation(message, callback);
            sbdQueue.Enqueue(result);
            bool messageQueued = false;

            while (!messageQueued)
            {
                // While the previous SBD is still waiting, the loop delays one second per pass and
                // checks again.
                if (IsLastSBDWaiting)
                {
                    await WaitForLastSBD();
                }
                else
                {
                    IssueSBDOperation nextOperation;

                    if (sbdQueue.TryDequeue(out nextOperation))
                    {
                        operationQueue.Add(nextOperation);
                        mostRecentSBDOperation = nextOperation;
                        messageQueued = true;
                    }
                    else
                    {
                        // Another caller may have dequeued the item first. An empty queue ends the
                        // loop, since this caller's operation has already been moved.
                        messageQueued = sbdQueue.IsEmpty;
                    }
                }
            }

            // Returns true on every path. It only means the loop ended, not that the message was
            // sent.
            return true;
        }

        private bool IsLastSBDWaiting
        {
            get
            {
                if (mostRecentSBDOperation != null)
                {
                    if (mostRecentSBDOperation.Waiting)
                    {
                        // Example: an operation created 3 seconds ago and still waiting holds
                        // later messages, but at 6 seconds it no longer does, even if it is still
                        // waiting.
                        return DateTime.Now.Subtract(mostRecentSBDOperation.CreationTime).TotalSeconds <= 5;
                    }
                }

                return false;
            }
        }

        private async Task WaitForLastSBD()
        {
            //if the last message was added to the queue more than 30 seconds ago,
            //we are going to make the assumption that we didn't get a response
            //for that message and stop waiting; this is a failsafe, we can try
            //to find a better solution if this occurs too often

            DateTime thirtySecondsAgo = DateTime.Now.AddSeconds(-30);

            if (mostRecentSBDOperation.CreationTime.CompareTo(thirtySecondsAgo) < 0)
            {
                Logger.Debug("Last message took too long to be queued. No longer delaying subsequent messages.");
                mostRecentSBDOperation = null;
            }
            else
            {
                Logger.Debug("Waiting for \"{0}\" to get a response...", mostRecentSBDOperation.Message.Text);
                // The caller's loop rechecks IsLastSBDWaiting after this one-second delay.
                await Task.Delay(1000);
            }
        }

        public string SatelliteIMEI
        {
            get
            {
                return this.satelliteIMEI;
            }
            private set
            {
                satelliteIMEI = value;
                this.NotifyPropertyChanged("SatelliteIMEI");
            }
        }

        public string FirmwarePOTS
        {
            get
            {
                return this.firmwarePOTS;
            }
            private set
            {
                firmwarePOTS = value;
                this.NotifyPropertyChanged("FirmwarePOTS");
            }
        }

        /// <summary>
        /// The base call runs first, so the connection is in place before its IMEI and POTS
        /// firmware are copied. Each setter raises a property change notification.
        /// </summary>
        public override void SetConnection(DeviceConnection connection)
        {
            if (!(connection is SkyNodeConnection))
                throw new ArgumentException("DeviceConnection must be of type SkyNodeDeviceConnection", "connection");

            // Delegate up chain
            base.SetConnection(connection);

            // Parse out the detail classes that we need
            SatelliteIMEI = ((SkyNodeConnection)connection).IMEI;
            FirmwarePOTS = ((SkyNodeConnection)connection).FirmwarePOTS;
        }

        // Queue up an EEPROM read operation

        public void QueueConfigRead(DeviceConstants.EEPROM source, EepromEntry entry)
        {
            // Single-entry overloads wrap the entry in a one-item list and pass a null callback
            // where none is given.
            this.QueueConfigRead(source, entry, null);
        }

        public void QueueConfigRead(DeviceConstants.EEPROM source, EepromEntry entry,
            Operation.OperationCompletedCallback callback)
        {
            List<EepromEntry> entries = new List<EepromEntry>();
            entries.Add(entry);
            this.QueueConfigRead(source, entries, callback);
        }

        public void QueueConfigRead(DeviceConstants.EEPROM source, List<EepromEntry> entries)
        {
            operationQueue.Add(new ReadConfigOperation(source, entries));
        }

        public void QueueConfigRead(DeviceConstants.EEPROM source, List<EepromEntry> entries,
            Operation.OperationCompletedCallback callback)
        {
            operationQueue.Add(new ReadConfigOperation(source, entries, callback));
        }

        // Queue up an EEPROM write operation

        public void QueueConfigWrite(DeviceConstants.EEPROM source, EepromEntry entry, bool validate)
        {
            this.QueueConfigWrite(source, entry, null, validate);
        }

        public void QueueConfigWrite(DeviceConstants.EEPROM source, EepromEntry entry,
            Operation.OperationCompletedCallback callback, bool validate)
        {
            List<EepromEntry> entries = new List<EepromEntry>();
            entries.Add(entry);
            this.QueueConfigWrite(source, entries, callback, validate);
        }

        public void QueueConfigWrite(DeviceConstants.EEPROM source, List<EepromEntry> entries, bool validate)
        {
            operationQueue.Add(new WriteConfigOperation(source, entries, validate));
        }

        public void QueueConfigWrite(DeviceConstants.EEPROM source, List<EepromEntry> entries, Operation.OperationCompletedCallback callback, bool validate)
        {
            operationQueue.Add(new WriteConfigOperation(source, entries, callback, validate));
        }

        public void QueuePhonebookRead(int slot, Operation.OperationCompletedCallback callback)
        {
            operationQueue.Add(new ReadPhonebookOperation(slot, callback));
        }

        public void QueuePhonebookRead(Operation.OperationCompletedCallback callback)
        {
            operationQueue.Add(new ReadPhonebookOperation(callback));
        }

        public void QueuePhonebookWrite(List<PhonebookEntry> entryList, Operation.OperationCompletedCallback callback)
        {
            // This overload queues the write with validate set to false.
            operationQueue.Add(new WritePhonebookOperation(entryList, callback, false));
        }

        public void QueuePhonebookWrite(List<PhonebookEntry> entryList, Operation.OperationCompletedCallback callback, bool validate)
        {
            operationQueue.Add(new WritePhonebookOperation(entryList, callback, validate));
        }

        public void EndVoiceCall(Operation.OperationCompletedCallback callback = null)
        {
            // The operation is queued only while the call state is CONNECTED. Otherwise nothing is
            // queued and the callback is never called.
            if (CurrentCallState == DeviceConstants.CallState.CONNECTED)
                operationQueue.Add(new EndVoiceCallOperation(callback));
            else return;
        }

        public override void Cancel()
        {
            // Every action queue is marked complete for adding before the connection is flagged to
            // cancel.
            foreach (var queue in actionQueues)
            {
                queue.CompleteAdding();
            }

            this.Connection.Cancel = true;

            if (firmwareUpdateCancellationSource != null)
            {
                firmwareUpdateCancellationSource.Cancel();
            }
        }
    }
}
