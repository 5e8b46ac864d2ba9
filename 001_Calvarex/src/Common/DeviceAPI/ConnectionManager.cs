/*
 * Runs one device's operations on a background loop and dispatches its notifications.
 * SetConnection stores the connection and starts the loop, and RunLoop calls PumpQueues every few
 * milliseconds. Each pass first moves due repeated tasks into repeatedTaskQueue, then
 * ExecuteNextAction runs at most one operation, with operationQueue ahead of repeatedTaskQueue, or
 * a keep-alive when both are empty. Timeouts in a row are counted across passes, and reaching
 * MaxTimeouts closes the connection and raises DeviceUnplugged. Between passes, and no more often
 * than NotificationInterval, ProcessNotifications drains the connection's notification queue into
 * handlers registered per notification type.
 */
using Calvarex.Common.Utilities;
using Calvarex.Common.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Runs operations against one device. SetConnection starts a background loop that calls
    /// PumpQueues: each pass queues the repeated tasks that are due and runs one action, queued
    /// operations before repeated ones. MaxTimeouts timeouts in a row count as the device being
    /// unplugged. Notifications the conversations collect are handed to registered handlers
    /// every NotificationInterval.
    /// </summary>
    public abstract class ConnectionManager : ViewModelBase
    {
        public delegate void NotificationReceivedHandler(Notification notification);
        public delegate void DeviceUnpluggedEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised on the loop thread after CloseConnection once MaxTimeouts timeouts have come in a
        /// row.
        /// </summary>
        public event DeviceUnpluggedEventHandler DeviceUnplugged;

        /// <summary>
        /// Wait between loop passes; cancelling the loop token ends the wait early.
        /// </summary>
        private const int LOOP_IDLE_MS = 10;
        /// <summary>
        /// A keep-alive is sent only when no action is queued and no response has come for more
        /// than this many milliseconds.
        /// </summary>
        private const int KEEP_ALIVE_MS = 5000;

        /// <summary>
        /// One-off operations; Cancel empties this queue but leaves repeatedTaskQueue as it is.
        /// </summary>
        protected BlockingCollection<Operation> operationQueue = new BlockingCollection<Operation>();
        /// <summary>
        /// Filled only by QueueRepeatingCommands and emptied one item per pass.
        /// </summary>
        protected BlockingCollection<Operation> repeatedTaskQueue = new BlockingCollection<Operation>();
        /// <summary>
        /// The queues ExecuteNextAction takes from, in order.
        /// </summary>
        protected readonly IEnumerable<BlockingCollection<Operation>> actionQueues;
        /// <summary>
        /// Keeps one pass at a time. A Mutex belongs to the thread that holds it, which is why
        /// PumpQueues releases it in a finally on the same thread.
        /// </summary>
        protected Mutex pumpQueuesMutex = new Mutex();

        /// <summary>
        /// Schedule entry for an operation that is queued again and again.
        /// </summary>
        private class RepeatedTask
        {
            public Operation Operation;
            public int Interval;
            /// <summary>
            /// MinValue makes a new task due on the first check after it is added.
            /// </summary>
            public DateTime LastQueued = DateTime.MinValue;
        }
        /// <summary>
        /// Locked on every access because tasks are added and removed from other threads while the
        /// loop reads the list.
        /// </summary>
        private readonly List<RepeatedTask> repeatedTasks = new List<RepeatedTask>();
        /// <summary>
        /// Keyed by exact runtime type, because ProcessNotifications looks up
        /// notification.GetType(); a handler for a base type gets no subclass notifications.
        /// </summary>
        private readonly Dictionary<Type, NotificationReceivedHandler> notificationHandlers = new Dictionary<Type, NotificationReceivedHandler>();

        private DeviceConnection connection;
        private Task loop;
        private CancellationTokenSource loopCancel;
        private int timeoutsInARow;
        private DeviceConstants.CallState currentCallState = DeviceConstants.CallState.UNKNOWN;
        private bool firmwareUpdateInProgress;

        protected ConnectionManager()
        {
            // Field initializers have already created both queues here. The array order is the
            // priority order ExecuteNextAction uses.
            actionQueues = new[] { operationQueue, repeatedTaskQueue };
        }

        #region Connection
        public DeviceConnection Connection
        {
            get { return connection; }
        }

        public string Serial { get { return connection?.Serial; } }
        public string Firmware { get { return connection?.Firmware; } }
        public string Hardware { get { return connection?.Hardware; } }
        public DeviceConstants.DeviceType DeviceType
        {
            get { return connection == null ? DeviceConstants.DeviceType.Unknown : connection.DeviceType; }
        }

        /// <summary>
        /// Takes the connection, passes on its property changes and starts the background loop
        /// unless one is already running.
        /// </summary>
        public virtual void SetConnection(DeviceConnection connection)
        {
            // Unhooks the old connection so its later property changes are not forwarded.
            if (this.connection != null)
            {
                this.connection.PropertyChanged -= Connection_PropertyChanged;
            }
            this.connection = connection;
            // The argument must not be null; dereferencing it here would throw after the field has
            // already been replaced.
            connection.PropertyChanged += Connection_PropertyChanged;
            // A new connection starts with a clean timeout count.
            timeoutsInARow = 0;
            NotifyPropertyChanged("Connection");
            NotifyPropertyChanged("Serial");
            NotifyPropertyChanged("Firmware");
            NotifyPropertyChanged("Hardware");

            // A loop that ended after CloseConnection cancelled it is restarted here with a fresh
            // token source, because the old source stays cancelled.
            if (loop == null || loop.IsCompleted)
            {
                loopCancel = new CancellationTokenSource();
                CancellationToken token = loopCancel.Token;
                loop = Task.Factory.StartNew(() => RunLoop(token), TaskCreationOptions.LongRunning);
            }
        }

        private void Connection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Stops the loop and closes the stream for good.
        /// </summary>
        public void CloseConnection()
        {
            // Cancels the loop even with no connection, so it stops after its current pass.
            loopCancel?.Cancel();
            if (connection == null)
            {
                return;
            }
            // Closes through the connection's own stream handling when StreamMethods is set.
            // Otherwise it disposes the raw stream and marks the connection closed itself.
            if (connection.StreamMethods != null)
            {
                connection.CloseStream(true);
            }
            else
            {
                connection.Stream?.Dispose();
                connection.IsOpen = false;
            }
        }

        /// <summary>
        /// Drops the queued operations and tells the running conversation to stop.
        /// </summary>
        public virtual void Cancel()
        {
            Operation dropped;
            // Drains the queue item by item. An operation taken concurrently by the loop is not
            // affected.
            while (operationQueue.TryTake(out dropped))
            {
            }
            if (connection != null)
            {
                // The flag is set on the connection and is not cleared here.
                connection.Cancel = true;
            }
        }
        #endregion

        #region Queues
        public void QueueOperation(Operation operation)
        {
            operationQueue.Add(operation);
        }

        public void AddToRepeatedTasks(Operation operation, int intervalMs)
        {
            lock (repeatedTasks)
            {
                // The same operation can be added more than once. Each entry then has its own
                // schedule.
                repeatedTasks.Add(new RepeatedTask { Operation = operation, Interval = intervalMs });
            }
        }

        public void RemoveFromRepeatedTasks<T>() where T : Operation
        {
            lock (repeatedTasks)
            {
                // Removes every task whose operation is a T or derives from T.
                repeatedTasks.RemoveAll(t => t.Operation is T);
            }
        }

        /// <summary>
        /// One pass of the loop. A pass already running on another thread makes this return at once.
        /// </summary>
        public virtual void PumpQueues(CancellationToken? token = null)
        {
            // A zero timeout makes a busy pump a no-op rather than a wait.
            if (!pumpQueuesMutex.WaitOne(0))
            {
                return;
            }
            try
            {
                // Queuing before executing lets a task that has just become due run in the same
                // pass if operationQueue is empty.
                QueueRepeatingCommands();
                ExecuteNextAction(token);
            }
            finally
            {
                pumpQueuesMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Queues each repeated task whose interval (at least MinimumRepeatedTaskInterval) has
        /// passed. A task still waiting in the queue is queued again only when force is set.
        /// </summary>
        /// <returns>The number of tasks queued.</returns>
        protected int QueueRepeatingCommands(bool force = false)
        {
            // Checks each task against one timestamp so they are compared alike.
            int queued = 0;
            DateTime now = DateTime.UtcNow;
            lock (repeatedTasks)
            {
                foreach (RepeatedTask task in repeatedTasks)
                {
                    // Example: with Interval 50 and the default minimum of 100, a task last queued
                    // at 0 is due from 100 ms on.
                    bool due = (now - task.LastQueued).TotalMilliseconds >= Math.Max(task.Interval, MinimumRepeatedTaskInterval);
                    // Contains walks the queue. Without force, an operation that has not yet run
                    // is not queued a second time, and its LastQueued is left unchanged.
                    if (due && (force || !repeatedTaskQueue.Contains(task.Operation)))
                    {
                        repeatedTaskQueue.Add(task.Operation);
                        task.LastQueued = now;
                        queued++;
                    }
                }
            }
            return queued;
        }

        /// <summary>
        /// Runs the next queued action, or a keep-alive when there is none and DoKeepAlives is set.
        /// </summary>
        protected void ExecuteNextAction(CancellationToken? token)
        {
            // Returning here leaves both queues as they are, so queued operations wait for a
            // connection.
            if ((token.HasValue && token.Value.IsCancellationRequested) || connection == null)
            {
                return;
            }

            Operation operation = null;
            // TryTake leaves operation null when a queue is empty, so it is null only when every
            // queue was empty.
            foreach (BlockingCollection<Operation> queue in actionQueues)
            {
                if (queue.TryTake(out operation))
                {
                    break;
                }
            }

            try
            {
                if (operation != null)
                {
                    // The operation gets the manager, not the connection, so it can reach the
                    // queues and state.
                    operation.Run(this);
                }
                else if (DoKeepAlives && (DateTime.UtcNow - connection.LastResponseTime).TotalMilliseconds > KEEP_ALIVE_MS)
                {
                    // The keep-alive talks to the connection directly and bypasses the queues.
                    new RequestProtocolVersionConversation().Run(connection);
                }
                // Only a pass that finishes without an exception resets the count, an idle pass
                // included.
                timeoutsInARow = 0;
            }
            catch (Exception e)
            {
                // Other failures are logged and the taken operation is dropped. It is not queued
                // again, and the timeout count stays as it was.
                if (!IsTimeout(e))
                {
                    Logger.ErrorEx("{0} failed.", e, operation == null ? "Keep-alive" : operation.GetType().Name);
                    return;
                }
                // Example with MaxTimeouts 3: a timeout, a timeout, then a success resets to 0. A
                // third timeout in a row instead reaches 3 and closes the connection.
                timeoutsInARow++;
                Logger.Warn("Device {0} timed out ({1} of {2}).", Serial, timeoutsInARow, MaxTimeouts);
                if (timeoutsInARow >= MaxTimeouts)
                {
                    Logger.Warn("Device {0} stopped answering; closing the connection.", Serial);
                    // This cancels loopCancel, so RunLoop stops after the current pass returns.
                    CloseConnection();
                    DeviceUnplugged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private static bool IsTimeout(Exception e)
        {
            // Timeouts wrapped by tasks are found by flattening nested aggregates and checking
            // every inner exception.
            AggregateException aggregate = e as AggregateException;
            if (aggregate != null)
            {
                return aggregate.Flatten().InnerExceptions.Any(IsTimeout);
            }
            return e is TimeoutException;
        }

        private void RunLoop(CancellationToken token)
        {
            // The first notification batch is processed one NotificationInterval after the loop
            // starts.
            DateTime lastNotifications = DateTime.UtcNow;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    PumpQueues(token);
                    if ((DateTime.UtcNow - lastNotifications).TotalMilliseconds >= NotificationInterval)
                    {
                        ProcessNotifications();
                        lastNotifications = DateTime.UtcNow;
                    }
                }
                catch (Exception e)
                {
                    // Errors are caught per pass, so one failure does not end the loop.
                    Logger.ErrorEx("Connection loop error.", e);
                }
                token.WaitHandle.WaitOne(LOOP_IDLE_MS);
            }
        }
        #endregion

        #region Notifications
        public void RegisterForNotifications(Type notificationType, NotificationReceivedHandler handler)
        {
            lock (notificationHandlers)
            {
                NotificationReceivedHandler existing;
                notificationHandlers.TryGetValue(notificationType, out existing);
                // Delegate addition treats a missing handler as null, so the first handler is
                // stored as is and later ones are chained. A handler added twice is called twice.
                notificationHandlers[notificationType] = existing + handler;
            }
        }

        /// <summary>
        /// Takes the notifications the connection has collected and passes each to the handlers
        /// registered for its type.
        /// </summary>
        public void ProcessNotifications()
        {
            if (connection == null)
            {
                return;
            }
            // Notifications with no registered handler are still dequeued and discarded.
            while (connection.NotificationQueue.Count > 0)
            {
                Notification notification = connection.NotificationQueue.Dequeue();
                NotificationReceivedHandler handler;
                lock (notificationHandlers)
                {
                    notificationHandlers.TryGetValue(notification.GetType(), out handler);
                }
                // The handler runs outside the lock, so it may register more handlers without
                // deadlocking.
                handler?.Invoke(notification);
            }
        }
        #endregion

        #region State
        public DeviceConstants.CallState CurrentCallState
        {
            get { return currentCallState; }
            set { SetField(ref currentCallState, value, "CurrentCallState"); }
        }

        public bool FirmwareUpdateInProgress
        {
            get { return firmwareUpdateInProgress; }
            set { SetField(ref firmwareUpdateInProgress, value, "FirmwareUpdateInProgress"); }
        }

        /// <summary>
        /// False unless set or overridden, and then no keep-alives are sent.
        /// </summary>
        public virtual bool DoKeepAlives { get; set; }

        public bool UISelected { get; set; }

        /// <summary>
        /// Timeouts in a row after which the device counts as unplugged.
        /// </summary>
        protected virtual int MaxTimeouts { get { return 3; } }

        /// <summary>
        /// Floor applied to every repeated task's interval in QueueRepeatingCommands.
        /// </summary>
        protected virtual int MinimumRepeatedTaskInterval { get { return 100; } }

        /// <summary>
        /// Milliseconds between ProcessNotifications calls of the loop.
        /// </summary>
        protected virtual int NotificationInterval { get { return 100; } }
        #endregion
    }
}
