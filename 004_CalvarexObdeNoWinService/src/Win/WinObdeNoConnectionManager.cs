using System;
using ObdeNoConnection = Calvarex.Common.ObdeNo.ObdeNoConnection;
using Calvarex.ObdeNo.DaldaTix;
using Calvarex.ObdeNo.DaldaTix.MetaCache;
using ObdeNo.IMUCalibration;

namespace Calvarex.ObdeNo.Win
{
	/// <summary>
	/// The service's connection manager: the base manager plus the unit's magnetometer
	/// calibration, whose state machine (003 CalibrationManager) runs each command on the same
	/// worker after uploads and device commands, and reports its states through
	/// CalibrationStateChange.
	/// </summary>
	public class WinObdeNoConnectionManager : ObdeNoConnectionManager
	{
		private readonly ActionQueue<CalibrationCommands> mCalibrationQueue;
		private CalibrationManager mCalibration;

		public event EventHandler<CalibrationStateChangeEventArgs> CalibrationStateChange;

		public WinObdeNoConnectionManager(string serial, MetaDataStore meta, LogFileUploader logFileUploader)
			: base(serial, meta, logFileUploader)
		{
			mCalibrationQueue = new ActionQueue<CalibrationCommands>(RunCalibrationCommand);
			AddQueue(mCalibrationQueue);
		}

		public override void SetConnection(ObdeNoConnection connection)
		{
			if (mCalibration == null)
			{
				mCalibration = new CalibrationManager(connection,
					(state, message) => CalibrationStateChange?.Invoke(this, new CalibrationStateChangeEventArgs(state, message)),
					data => Logger.Info("Calibration data of ObdeNo {0}:\n{1}", connection.Serial, data));
			}
			mCalibration.SetConnection(connection);
			base.SetConnection(connection);
		}

		/// <summary>
		/// GET_POINTS holds the worker until the collection ends, so the command that ends it is
		/// handed over at once instead of queued behind it.
		/// </summary>
		public void QueueCalibrationCommand(CalibrationCommands command)
		{
			if (command == CalibrationCommands.FINISH_COLLECTION && mCalibration != null)
			{
				mCalibration.ProcessCommand(command);
				return;
			}
			mCalibrationQueue.Enqueue(command);
		}

		private void RunCalibrationCommand(CalibrationCommands command)
		{
			try
			{
				mCalibration.ProcessCommand(command);
			}
			catch (Exception e)
			{
				Logger.ErrorEx("Calibration command {0} failed for ObdeNo {1}.", e, command, Serial);
				mCalibration.Error(e);
			}
		}

		public override void Cancel()
		{
			mCalibrationQueue.Clear();
			mCalibration?.Cancel(Busy);
			base.Cancel();
		}
	}
}
