/*
 * Runs a step-by-step 2D IMU calibration of an ObdeNo device as a state machine. ProcessCommand
 * runs a command only if the current state accepts it, and each step reports through ChangeState
 * to the state-change callback. The steps are: check preconditions, poll readouts until a calbefen
 * and longitude arrive, feed IMU samples to a CalibrationRoutine until told to finish, then write
 * the computed matrix and vector to the device. Collection blocks the calling thread on an event,
 * so FinishCollection (sent through ProcessCommand) and Cancel must come from another thread.
 * Cancel raises a shared volatile flag that turns state changes into IDLE until the next command
 * clears it, and moving to IDLE, ERROR or SUCCESS takes the device out of whatever mode the
 * previous state started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Calvarex.ObdeNo.DaldaTix;
using Calvarex.Common.LFA;
using Calvarex.Common.ObdeNo;
using Calvarex.Common.Utilities;
using ObdeNoConstants = Calvarex.Common.DeviceAPI.DeviceConstants;
using ObdeNoConnectionMethod = Calvarex.Common.DeviceAPI.DeviceConstants.ConnectionMethod;
using Calvarex.ObdeNo.Common;

namespace ObdeNo.IMUCalibration
{

    

    public class CalibrationManager
    {
        const int IMU_SETTLE_DELAY_SECS = 30;
        /// <summary>
        /// Sample rate requested from the device for calibration data; also shown in the collection
        /// log line.
        /// </summary>
        const int SAMPLE_FREQUENCY_HZ = 50;

        /// <summary>
        /// Current step; ProcessCommand uses it to look up accepted commands, and ChangeState uses
        /// it to decide which device modes to stop.
        /// </summary>
        private CalibrationStates mState;
        private ObdeNoConnection mConnection;
        private StateChangeCallback mStateChangeCallback;
        private CalibrationDataCallback mCalibrationDataCallback;
        private CalibrationRoutine mCalibrationRoutine;
        /// <summary>
        /// Maps each state to the commands it accepts; a command not listed for the current state
        /// is logged and otherwise ignored.
        /// </summary>
        private Dictionary<CalibrationStates, CalibrationCommands[]> mAcceptedCommands = new Dictionary<CalibrationStates, CalibrationCommands[]>();

        /// <summary>
        /// Filled by GetGPSFIX and handed to the CalibrationRoutine when point collection starts.
        /// </summary>
        private double mCalbefen;
        private double mLongitude;

        /// <summary>
        /// Set by Cancel, possibly while a step is running on another thread; the GPS loop polls
        /// it, and ChangeState turns any requested state into IDLE while it is set.
        /// </summary>
        private volatile bool mCancel;
        /// <summary>
        /// Set by FinishCollection, Cancel or a failed data conversation to unblock
        /// GetCalibrationPoints; auto-reset, so one Set releases one wait.
        /// </summary>
        private AutoResetEvent mFinishCollection = new AutoResetEvent(false);

        public delegate void StateChangeCallback(CalibrationStates state, string message);
        public delegate void CalibrationDataCallback(string data);

        public CalibrationManager(ObdeNoConnection connection, StateChangeCallback callback, CalibrationDataCallback calCallback)
        {
            // CANCEL is listed for every state, but ProcessCommand has no case for it, so stopping
            // is done through Cancel; DONE leads back to IDLE only from ERROR or SUCCESS.
            mAcceptedCommands.Add(CalibrationStates.IDLE, new CalibrationCommands[] { CalibrationCommands.CANCEL, CalibrationCommands.CHECK_PRECONDITIONS });
            mAcceptedCommands.Add(CalibrationStates.ERROR, new CalibrationCommands[] { CalibrationCommands.CANCEL, CalibrationCommands.DONE });
            mAcceptedCommands.Add(CalibrationStates.GETTING_GPS_FIX, new CalibrationCommands[] { CalibrationCommands.CANCEL });
            mAcceptedCommands.Add(CalibrationStates.READY_FOR_FIX, new CalibrationCommands[] { CalibrationCommands.CANCEL, CalibrationCommands.GET_GPS });
            mAcceptedCommands.Add(CalibrationStates.READY_FOR_CALIBRATION, new CalibrationCommands[] { CalibrationCommands.CANCEL, CalibrationCommands.GET_POINTS });
            mAcceptedCommands.Add(CalibrationStates.COLLECTING_POINTS, new CalibrationCommands[] {  CalibrationCommands.CANCEL, CalibrationCommands.FINISH_COLLECTION });
            mAcceptedCommands.Add(CalibrationStates.WAITING_FOR_SAVE_CONFIRMATION, new CalibrationCommands[] { CalibrationCommands.CANCEL, CalibrationCommands.APPLY_CALIBRATION });
            mAcceptedCommands.Add(CalibrationStates.SUCCESS, new CalibrationCommands[] { CalibrationCommands.CANCEL, CalibrationCommands.DONE });


            mConnection = connection;
            mStateChangeCallback = callback;
            mCalibrationDataCallback = calCallback;
        }

        public void ProcessCommand(CalibrationCommands command)
        {
            // Clears any earlier cancel so the new command runs normally; a Cancel arriving while
            // this command runs sets it again.
            mCancel = false;

            Logger.Debug("Command received for ObdeNo {0} in state {1}: {2}", mConnection.Serial, mState.ToString(), command.ToString());
            // A command the current state does not accept, e.g. GET_POINTS while IDLE, leaves only
            // the debug log line.
            if (mAcceptedCommands.ContainsKey(mState) && mAcceptedCommands[mState].Contains(command))
            {
                switch (command)
                {
                    case CalibrationCommands.CHECK_PRECONDITIONS:
                        CheckPreconditions();
                        break;
                    case CalibrationCommands.GET_GPS:
                        GetGPSFIX();
                        break;
                    case CalibrationCommands.GET_POINTS:
                        GetCalibrationPoints();
                        break;
                    case CalibrationCommands.FINISH_COLLECTION:
                        FinishCollection();
                        break;
                    case CalibrationCommands.APPLY_CALIBRATION:
                        ApplyCalibration();
                        break;
                    case CalibrationCommands.DONE:
                        ChangeState(CalibrationStates.IDLE);
                        break;
                }
            }
            
            // GetCalibrationPoints returns on cancel without changing state, so this moves to
            // IDLE, which also stops any device mode the interrupted step left running.
            if (mCancel)
            {
                ChangeState(CalibrationStates.IDLE);
            }
        }

        /// <summary>
        /// With busy false the state is forced to IDLE at once; with busy true the running step
        /// finishes its current device call and its next ChangeState becomes IDLE. Setting the
        /// event wakes a collection blocked in GetCalibrationPoints.
        /// </summary>
        public void Cancel(bool busy)
        {
            if (!busy)  // set to idle if not busy to force it to be idle.  Otherwise we will wait until the ObdeNo finishes the task.
            {
                ChangeState(CalibrationStates.IDLE);
            }

            mFinishCollection.Set();
            mCancel = true;
        }

        /// <summary>
        /// Leaving a step for IDLE, ERROR or SUCCESS undoes what that step started. From
        /// WAITING_FOR_SAVE_CONFIRMATION it runs the IMU data conversation with null arguments and
        /// stops IMU calibration mode; from COLLECTING_POINTS it only stops that mode; from
        /// GETTING_GPS_FIX it stops logging mode. Moves between other states send nothing to the
        /// device.
        /// </summary>
        private void ChangeState(CalibrationStates state, string message = "")
        {
            if (mCancel) // a cancel request always overrides a state change request.
            {
                state = CalibrationStates.IDLE;
            }

            Logger.Debug("Calibration State Change for ObdeNo {0}: {1}", mConnection.Serial, state.ToString());
            if ((state == CalibrationStates.SUCCESS) || (state == CalibrationStates.IDLE) || (state == CalibrationStates.ERROR))
            {

                if (mState == CalibrationStates.WAITING_FOR_SAVE_CONFIRMATION)
                {
                    Logger.Info("Switching the IMU out of Calibration Mode.");
                    (new SetIMUCalibrationDataConversation(null, null)).Run(mConnection);
                }
                if (mState == CalibrationStates.COLLECTING_POINTS || mState == CalibrationStates.WAITING_FOR_SAVE_CONFIRMATION)
                {
                    Logger.Info("Switching the ObdeNo out of Calibration Mode.");
                    (new OperationalModeConversation(ObdeNoConstants.OperationalMode.IMUCalibration, ObdeNoConstants.OperationalModeAction.Stop, 60 * 60)).Run(mConnection);
                }
                if (mState == CalibrationStates.GETTING_GPS_FIX)
                {
                    Logger.Info("Switching the ObdeNo out of Maintenance Mode.");
                    (new OperationalModeConversation(ObdeNoConstants.OperationalMode.Logging, ObdeNoConstants.OperationalModeAction.Stop, 60 * 60)).Run(mConnection);
                }
            }

            // Stored before the callback runs, so the callback sees the new state.
            mState = state;
            this.mStateChangeCallback(state, message);
        }

        /// <summary>
        /// Checks connection method, then protocol version, then the power source, the last only on
        /// protocol 0x105 or newer; the first failure moves to ERROR with its message. E.g. a USB
        /// device on 0x104 passes with no power query and moves to READY_FOR_FIX.
        /// </summary>
        private void CheckPreconditions()
        {
            // USB Port Check
            if (mConnection.Method != ObdeNoConnectionMethod.USB)
            {
                ChangeState(CalibrationStates.ERROR, "2D calibration requires a USB connection to the ObdeNo.");
                return;
            }

            // Firmware Check
            if (mConnection.ProtocolVersion < 0x103)
            {
                ChangeState(CalibrationStates.ERROR, "2D calibration requires firmware 21 or higher.");
                return;
            }

            // Power Check
            if (mConnection.ProtocolVersion >= 0x105)
            {
                var converstaion = new GetPowerStateConversation();
                converstaion.Run(mConnection);

                if (converstaion.CurrentPowerState != ObdeNoConstants.PowerStates.LinePower)
                {
                    ChangeState(CalibrationStates.ERROR, "2D calibration requires that the ObdeNo be powered from Line Power.");
                    return;
                }
            }

            // Everything is ok
            ChangeState(CalibrationStates.READY_FOR_FIX);
        }

        /// <summary>
        /// Starts logging mode, then reads and parses readout files until the last entry carries
        /// both calbefen and longitude. It stores them, stops logging mode itself and moves to
        /// READY_FOR_CALIBRATION.
        /// </summary>
        private void GetGPSFIX()
        {

            // Entered before logging mode starts, so a cancel or error from here on passes through
            // ChangeState's GETTING_GPS_FIX branch, which stops logging mode.
            ChangeState(CalibrationStates.GETTING_GPS_FIX);

            
            Logger.Info("Switching to Maintenance Mode.");
            (new OperationalModeConversation(ObdeNoConstants.OperationalMode.Logging, ObdeNoConstants.OperationalModeAction.Start, 60 * 60)).Run(mConnection);

            Logger.Info("Getting Calbefen/Longitude from GPS...");

            LastEntryReport lastEntry = null;
            // Polls readouts until a record carries both calbefen and longitude; only Cancel can
            // end it otherwise, with no timeout.
            do
            {
                var conversation = new GetReadoutConversation();
                conversation.Run(mConnection);

                // A readout may return no file; lastEntry then keeps the previous report, or stays
                // null.
                if (conversation.File != null)
                {
                    var parser = new ObdeNoParser();
                    List<ION100Log> identifiedRecords = parser.ParseFile(conversation.File.Bytes, conversation.File.Filename);
                    lastEntry = new LastEntryReport(mConnection.Serial, identifiedRecords);
                    lastEntry.Report();
                }

                if (lastEntry != null && lastEntry.Calbefen != null && lastEntry.Longitude != null)
                {
                    break;
                }
            }
            while (!mCancel);

            // The loop ends without a full position only when cancelled, so this ERROR request
            // becomes IDLE because mCancel is set.
            if (lastEntry == null || lastEntry.Calbefen == null || lastEntry.Longitude == null)
            {
                string message = "A valid GPS position is required, please ensure the GPS antenna is installed and has a clear view of the sky.";
                Logger.Warn(message);
                ChangeState(CalibrationStates.ERROR, message);
                return;
            }
            else
            {
                mCalbefen = lastEntry.Calbefen.Value;
                mLongitude = lastEntry.Longitude.Value;


                Logger.Info(string.Format("Calbefen: {0:0.####}  Longitude: {1:0.####}", lastEntry.Calbefen, lastEntry.Longitude));

                (new OperationalModeConversation(ObdeNoConstants.OperationalMode.Logging, ObdeNoConstants.OperationalModeAction.Stop, 60 * 60)).Run(mConnection);
                // Logging mode was stopped on the line before, and READY_FOR_CALIBRATION is not a
                // terminal state, so no second stop is sent unless a pending cancel turns this
                // into IDLE.
                ChangeState(CalibrationStates.READY_FOR_CALIBRATION, string.Format("Calbefen: {0:0.####}  Longitude: {1:0.####}", lastEntry.Calbefen, lastEntry.Longitude));
            }
        }

        /// <summary>
        /// Starts IMU calibration mode, clears the IMU's stored calibration, then runs the data
        /// conversation on a pool thread and blocks until mFinishCollection is set. Samples go to a
        /// new CalibrationRoutine built from the stored position and the rotation matrix returned
        /// by the init conversation, and every accepted point reports progress. After waking it
        /// stops measurements and checks cancel, then conversation error, then result quality.
        /// </summary>
        private void GetCalibrationPoints()
        {
            
            ChangeState(CalibrationStates.COLLECTING_POINTS);

            Logger.Info("Switching ObdeNo to Calibration Mode.");
            (new OperationalModeConversation(ObdeNoConstants.OperationalMode.IMUCalibration, ObdeNoConstants.OperationalModeAction.Start, 60 * 60)).Run(mConnection);
            Logger.Info("Resetting IMU Calibration (Clearing the existing CAL)...");
            
            var conv = new InitIMUCalibrationConversation();
            conv.Run(mConnection);

            Logger.Info("Waiting for IMU to settle...");

            
            Logger.Info("Collecting Calibration Data from IMU (" + SAMPLE_FREQUENCY_HZ + "Hz), Please Wait...");
            var getCal = new GetIMUCalibrationDataConversation(SAMPLE_FREQUENCY_HZ);

            // A new routine for each collection, so points from an earlier run are not reused.
            mCalibrationRoutine = new CalibrationRoutine(mCalbefen, mLongitude, conv.RotationMatrix);
            

            getCal.MeasurementReceived += this.mCalibrationRoutine.AddMeasurement;
            // Runs on whichever thread raises the measurement event. Variance is shown only above
            // ten points; the routine computes quality only from the sixth kept point on, so
            // earlier points have no variance to show.
            mCalibrationRoutine.GoodMeasurementReceived += delegate(object s, EventArgs e)
            {
                if (mCalibrationRoutine.GoodPointCount == 1)
                {
                    Logger.Info("First calibration point collected.");
                }

                string message;
                if (mCalibrationRoutine.GoodPointCount > 10)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.Append("Sample Points: " + mCalibrationRoutine.GoodPointCount.ToString().PadLeft(4));
                    builder.Append("  ");
                    builder.Append("  Normalized Variance: " + mCalibrationRoutine.NormalizedVariance.ToString("0.###").PadLeft(6));

                    message = builder.ToString();
                }
                else
                {
                    message = "Sample Points: " + mCalibrationRoutine.GoodPointCount.ToString().PadLeft(4);
                }

                // Staying in COLLECTING_POINTS only updates the message; it is not a terminal
                // state, so nothing is stopped unless a pending cancel turns it into IDLE.
                ChangeState( CalibrationStates.COLLECTING_POINTS, message);
            };
            
            string error = null;

            // Cleared before starting so an earlier Set, such as a stray FinishCollection, does
            // not end this collection at once.
            mFinishCollection.Reset();
            ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                try
                {
                    getCal.Run(mConnection);
                }
                catch (Exception e)
                {
                    Logger.ErrorEx("ERROR: No response from the ObdeNo.", e);
                    // Captured by the closure and read after the wait; setting the event here ends
                    // the wait without a FinishCollection.
                    error = e.ToString();
                    mFinishCollection.Set();
                }
            }
            );

            // Blocks the thread that called ProcessCommand until FINISH_COLLECTION, Cancel or a
            // conversation failure.
            mFinishCollection.WaitOne();
            
            getCal.StopMeasurements();
            Thread.Sleep(100);

            // On cancel the state is left unchanged here; ProcessCommand then sets IDLE.
            if (mCancel)
            {
                return;
            }
            else if(error != null)
            {
                ChangeState(CalibrationStates.ERROR, error);
                return;
            }
            else
            {
                // Raw and rotated data plus the result table go to the data callback even when the
                // result is then rejected.
                mCalibrationDataCallback(mCalibrationRoutine.GetCollectedData() + mCalibrationRoutine.GetResultString());

                // Rejects the result with 20 or fewer good points, a NaN first matrix entry, or
                // normalized variance above 1.0; e.g. 21 points at variance 0.8 is accepted. The
                // count test comes first, so variance is never read before quality data can exist.
                if (mCalibrationRoutine.GoodPointCount <= 20 || double.IsNaN(mCalibrationRoutine.CalibrationMatrix[0, 0]) || mCalibrationRoutine.NormalizedVariance > 1.0)
                {
                    string message = "WARNING: The calculated IMU calibration was not applied because it was poor quality.";
                    Logger.Warn(message);
                    ChangeState(CalibrationStates.ERROR, message);
                }
                else
                {
                    ChangeState(CalibrationStates.WAITING_FOR_SAVE_CONFIRMATION, mCalibrationRoutine.GetPrettyResultString());
                }
            }
        }

        /// <summary>
        /// Releases the wait in GetCalibrationPoints; it must arrive on another thread, since the
        /// collecting thread is blocked there.
        /// </summary>
        private void FinishCollection()
        {
            mFinishCollection.Set();
        }

        /// <summary>
        /// Writes the float matrix and vector to the device; the SUCCESS change then runs the exit
        /// steps for WAITING_FOR_SAVE_CONFIRMATION.
        /// </summary>
        private void ApplyCalibration()
        {
            Logger.Info("Storing new IMU calibration parameters.");
            (new SetIMUCalibrationDataConversation(mCalibrationRoutine.CalibrationMatrixF, mCalibrationRoutine.CalibrationVectorF)).Run(mConnection);
            ChangeState(CalibrationStates.SUCCESS, "Normalized Variance: " + mCalibrationRoutine.NormalizedVariance.ToString("0.###").PadLeft(6));
        }

        /// <summary>
        /// Swaps the connection used by every later conversation and log line.
        /// </summary>
        public void SetConnection(ObdeNoConnection connection)
        {
            mConnection = connection;
        }

        /// <summary>
        /// Lets outside code report a failure; a pending cancel turns it into IDLE, and the exit
        /// steps for the current state run either way.
        /// </summary>
        public void Error(Exception ex)
        {
            ChangeState(CalibrationStates.ERROR, "Error while calibrating the IMU: " + ex.ToString());
        }
    }
}
