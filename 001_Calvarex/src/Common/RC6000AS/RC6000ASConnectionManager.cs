using System;
using System.Threading;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.RC6000AS
{
    /// <summary>
    /// Interface class for all comms between PFD and RC6000-AS over a DeviceConnection.
    /// Kick-started via SetConnection (inherited), which creates a separate async loop.
    /// <para>Thread-safe encapsulation of Serial comms</para>
    /// </summary>
    public class RC6000ASConnectionManager : ConnectionManager
    {
        /// <summary>
        /// Minimum interval between Repeated commands for this UART device
        /// </summary>
        protected override int MinimumRepeatedTaskInterval { get { return 5; } }

        /// <summary>
        /// Periodic callback interval (ms) for control functions
        /// </summary>
        protected override int NotificationInterval { get { return 5; } }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RC6000ASConnectionManager(DeviceConnection connection)
        {}

		/// <summary>
		/// Set the DeviceConnection.
		/// </summary>
		/// <param name="connection"></param>
        public override void SetConnection(DeviceConnection connection)
        {
            // Reject other connection types before the base class starts its loop on them.
            if (!(connection is RC6000ASConnection))
            {
                throw new ArgumentException("DeviceConnection must be of type RC6000ASConnection", nameof(connection));
            }
            base.SetConnection(connection);
        }

        /// <summary>
        /// Writes text on the display from the given row and column.
        /// </summary>
        public void UpdateDisplay(byte row, byte column, string text, Operation.OperationCompletedCallback callback = null)
        {
            QueueOperation(new CDUOperation(CDUCommand.DisplayUpdate(row, column, text), callback));
        }

        /// <summary>
        /// Sets brightness and LEDs (0 keeps a value); the operation reports the configuration in force.
        /// </summary>
        public void ConfigureDisplay(byte brightness, DeviceConstants.CDU_LED_State right, DeviceConstants.CDU_LED_State left, Operation.OperationCompletedCallback callback = null)
        {
            QueueOperation(new CDUOperation(CDUCommand.DisplayConfiguration(brightness, right, left), callback));
        }

        /// <summary>
        /// Turns the reporting of key presses (CDUKeyNotification) on or off.
        /// </summary>
        public void SetupKeyEvents(bool report, Operation.OperationCompletedCallback callback = null)
        {
            QueueOperation(new CDUOperation(CDUCommand.KeyEvents(report), callback));
        }

        /// <summary>
        /// Only one pump runs at a time: a caller that cannot take the mutex within 1 ms returns at
        /// once and does no work. Each pass runs one action per repeating command it just queued,
        /// plus one more, so a single pending one-off command still drains.
        /// </summary>
        public override void PumpQueues(CancellationToken? token = null)
        {
            if (!pumpQueuesMutex.WaitOne(1))
            { return; }

            int loopCount = QueueRepeatingCommands() + 1;
            for (int i = 0; i < loopCount; i++)
            {
                ExecuteNextAction(token);
            }

            // The mutex is released only on the normal path, so an exception from
            // ExecuteNextAction leaves it held by this thread.
            pumpQueuesMutex.ReleaseMutex();
        }
    }
}
