/*
 * Sends service events to every connected management client over the clients' callback channels.
 * Each notify method queues a worker on the thread pool, so the caller returns at once and never
 * waits on a slow client. The worker takes the shared connections lock and calls the matching
 * callback method on each connection that has a callback. It collects connections whose call
 * throws and removes them after the loop, so one failed send drops that client from all later
 * messages. One process-wide instance is reached through Instance, and clients are registered
 * through AddConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObdeNo.IMUCalibration;
using Calvarex.ObdeNo.Win.ServiceController;
using Calvarex.ObdeNo.DaldaTix;
using Calvarex.ObdeNo.WinService.Controller;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Calvarex.ObdeNo.WinService.Controller
{
    // Wraps up callbacks to the clients. Multiple clients can connect to the dispatcher (using channels).
    // This is handled by iterating through the comm channels and contacting
    // those which provide a callback object.
    public class Dispatcher
    {
        /// <summary>
        /// Backing field for Instance; it is created on first access, not when the type loads.
        /// </summary>
        private static Dispatcher instance_;

        /// <summary>
        /// Guards both connections_ and deadConnections. Every worker holds it for the whole
        /// broadcast, so broadcasts run one at a time and AddConnection waits until the current
        /// broadcast ends.
        /// </summary>
        private object connectionsLock_ = new object();
        private List<ManagerConnection> connections_ = new List<ManagerConnection>();
        /// <summary>
        /// Holds connections whose callback threw during the current broadcast. They are staged
        /// here because removing them from connections_ inside its own foreach would throw
        /// InvalidOperationException.
        /// </summary>
        private List<ManagerConnection> deadConnections = new List<ManagerConnection>();

        /// <summary>
        /// Private, so the only instance is the one handed out by Instance.
        /// </summary>
        private Dispatcher()
        {

        }

        public static Dispatcher Instance
        {
            get
            {
                if (instance_ == null)
                {
                    instance_ = new Dispatcher();
                }
                return instance_;
            }
        }

        /// <summary>
        /// Registers a client for later broadcasts. A message that was queued earlier but whose
        /// worker has not yet taken the lock also reaches this client.
        /// </summary>
        internal void AddConnection(ManagerConnection newConnection)
        {
            lock (connectionsLock_)
            {
                connections_.Add(newConnection);
            }
        }

        /// <summary>
        /// Removes every staged connection from the live list and then empties the staging list.
        /// Workers call this while they already hold connectionsLock_, which works because C# lock
        /// is re-entrant on the same thread.
        /// </summary>
        private void PruneDeadConnections()
        {
            lock (connectionsLock_)
            {
                foreach (ManagerConnection dead in deadConnections)
                {
                    connections_.Remove(dead);
                }
                deadConnections.Clear();
            }
        }

        public void SendMessage(MessageType type, string message)
        {
            // Returns at once and the message goes out later on a pool thread, so separate calls
            // may reach clients in a different order than they were made.
            ThreadPool.QueueUserWorkItem(new WaitCallback(SendMessageWorker), new SendMessageWorkerArgs(type, message));
        }

        /// <summary>
        /// Bundles the two values because WaitCallback passes a single object.
        /// </summary>
        class SendMessageWorkerArgs
        {
            public MessageType Type;
            public string Message;
            public SendMessageWorkerArgs(MessageType type, string message)
            {
                Type = type;
                Message = message;
            }
        }

        private void SendMessageWorker(object state)
        {
            SendMessageWorkerArgs args = (SendMessageWorkerArgs)state;
            lock (connectionsLock_)
            {
                foreach (ManagerConnection connection in connections_)
                {
                    try
                    {
                        // A connection without a callback object is skipped but stays in the list.
                        if (connection.Callback != null)
                        {
                            // Any exception thrown by this call marks the connection dead,
                            // whatever its cause.
                            connection.Callback.Message(args.Type, args.Message);
                        }
                    }
                    catch (Exception)
                    {
                        // channel is non-responsive (probably exited some other way, so remove it)
                        deadConnections.Add(connection);
                    }
                }
                // Runs after the loop so the enumeration of connections_ is not disturbed.
                PruneDeadConnections();
            }
        }

        public void ServiceState(BaseStationState state)
        {
            // The state object itself is queued and is serialized only when the worker runs, so
            // clients see its contents as they are at that moment.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ServiceStateWorker), state);
        }

        class ServiceStateWorkerArgs
        {
            public string Subsystem;
            public string NewState;
            public ServiceStateWorkerArgs(string subsystem, string newState)
            {
                Subsystem = subsystem;
                NewState = newState;
            }
        }

        private void ServiceStateWorker(object arg)
        {
            BaseStationState state = (BaseStationState)arg;
            lock (connectionsLock_)
            {
                foreach (ManagerConnection connection in connections_)
                {
                    try
                    {
                        if (connection.Callback != null)
                        {
                            // Serialization happens inside the loop, so with three clients the
                            // same object is serialized three times.
                            connection.Callback.ServiceStatus(Newtonsoft.Json.JsonConvert.SerializeObject(state));
                        }
                    }
                    catch (Exception)
                    {
                        // channel is non-responsive (probably exited some other way, so remove it)
                        deadConnections.Add(connection);
                    }
                }
                PruneDeadConnections();
            }
        }

        public class ProgressUpdateWorkerArgs
        {
            public string TaskKey;
            public string TaskLabel;
            public int Current;
            public int Max;

            public ProgressUpdateWorkerArgs(string taskKey, string taskLabel, int current, int max)
            {
                TaskKey = taskKey;
                TaskLabel = taskLabel;
                Current = current;
                Max = max;
            }
        }

        public void ProgressUpdate(string taskKey, string taskLabel, int current, int max)
        {
            // Current and Max are passed through without a range check; for example, 3 and 10
            // reach every client as 3 and 10.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ProgressUpdateWorker), new ProgressUpdateWorkerArgs(taskKey, taskLabel, current, max));
        }

        private void ProgressUpdateWorker(object state)
        {
            ProgressUpdateWorkerArgs args = state as ProgressUpdateWorkerArgs;
            lock (connectionsLock_)
            {
                foreach (ManagerConnection connection in connections_)
                {
                    try
                    {
                        if (connection.Callback != null)
                        {
                            connection.Callback.ProgressUpdate(args.TaskKey, args.TaskLabel, args.Current, args.Max);
                        }
                    }
                    catch (Exception)
                    {
                        // channel is non-responsive (probably exited some other way, so remove it)
                        deadConnections.Add(connection);
                    }
                }
                PruneDeadConnections();
            }
        }

        public void ObdeNoDetails(List<ObdeNoDetails> details)
        {
            // The list is queued by reference and read later on the pool thread.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ObdeNoDetailsWorker), details);
        }

        private void ObdeNoDetailsWorker(object state)
        {
            List<ObdeNoDetails> details = state as List<ObdeNoDetails>;
            List<string> detailsJSON = new List<string>();
            // Each detail becomes its own JSON string, so clients receive strings in the same
            // order as the input, and an empty list sends an empty list. A null list throws at
            // this foreach before any client is contacted.
            foreach (ObdeNoDetails detail in details)
            {
                detailsJSON.Add(Newtonsoft.Json.JsonConvert.SerializeObject(detail));
            }
            // The JSON is built before the lock is taken, so serialization time does not hold up
            // AddConnection or other broadcasts.
            lock (connectionsLock_)
            {
                foreach (ManagerConnection connection in connections_)
                {
                    try
                    {
                        if (connection.Callback != null)
                        {
                            connection.Callback.ObdeNoDetails(detailsJSON);
                        }
                    }
                    catch (Exception)
                    {
                        // channel is non-responsive (probably exited some other way, so remove it)
                        deadConnections.Add(connection);
                    }
                }
                PruneDeadConnections();
            }
        }

        internal void ObdeNoReadout(string serial, string readout)
        {
            // Serial and readout travel in a two-element object array, and the worker reads them
            // back by position 0 and 1.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ObdeNoReadoutWorker), new object[] { serial, readout });
        }

        private void ObdeNoReadoutWorker(object state)
        {
            string serial = (string)(state as object[])[0];
            string readout = (string)(state as object[])[1];
            lock (connectionsLock_)
            {
                foreach (ManagerConnection connection in connections_)
                {
                    try
                    {
                        if (connection.Callback != null)
                        {
                            connection.Callback.ROSEUpdate(serial, readout);
                        }
                    }
                    catch (Exception)
                    {
                        // channel is non-responsive (probably exited some other way, so remove it)
                        deadConnections.Add(connection);
                    }
                }
                PruneDeadConnections();
            }
        }

        private class CalibrationStateWorkerArgs
        {
            public string Serial;
            public CalibrationStates NewState;
            public string Message;

            public CalibrationStateWorkerArgs(string serial, CalibrationStates state, string message)
            {
                Serial = serial;
                NewState = state;
                Message = message;
            }
        }

        /// <summary>
        /// Follows the same queue-and-broadcast pattern as the other notifiers, carrying a serial,
        /// the new calibration state and a free-text message.
        /// </summary>
        public void CalibrationState(string serial, CalibrationStates state, string message)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(CalibrationStateWorker), new CalibrationStateWorkerArgs(serial, state, message));
        }

        private void CalibrationStateWorker(object arg)
        {
            CalibrationStateWorkerArgs args = (CalibrationStateWorkerArgs)arg;
            lock (connectionsLock_)
            {
                foreach (ManagerConnection connection in connections_)
                {
                    try
                    {
                        if (connection.Callback != null)
                        {
                            connection.Callback.CalibrationStateChange(args.Serial, args.NewState, args.Message);
                        }
                    }
                    catch (Exception)
                    {
                        // channel is non-responsive (probably exited some other way, so remove it)
                        deadConnections.Add(connection);
                    }
                }
                PruneDeadConnections();
            }
        }

        /// <summary>
        /// Internal entry point that forwards to CalibrationState, so it also returns before any
        /// client is notified.
        /// </summary>
        internal void CalibrationStateChanged(string serial, CalibrationStates state, string message)
        {
            CalibrationState(serial, state, message);
        }
    }
}
