using System;
using Calvarex.ObdeNo.DaldaTix;
using Calvarex.ObdeNo.DaldaTix.MetaCache;
using ObdeNo.IMUCalibration;

namespace Calvarex.ObdeNo.Win
{
	/// <summary>
	/// The service's connection manager: the base manager plus the unit's magnetometer
	/// calibration commands, run on the same worker after uploads and device commands. The
	/// calibration state machine (003 CalibrationManager) does not compile yet, so each command is
	/// answered with an ERROR state instead of reaching the unit.
	/// </summary>
	public class WinObdeNoConnectionManager : ObdeNoConnectionManager
	{
		private readonly ActionQueue<CalibrationCommands> mCalibrationQueue;

		public event EventHandler<CalibrationStateChangeEventArgs> CalibrationStateChange;

		public WinObdeNoConnectionManager(string serial, MetaDataStore meta, LogFileUploader logFileUploader)
			: base(serial, meta, logFileUploader)
		{
			mCalibrationQueue = new ActionQueue<CalibrationCommands>(RunCalibrationCommand);
			AddQueue(mCalibrationQueue);
		}

		public void QueueCalibrationCommand(CalibrationCommands command)
		{
			mCalibrationQueue.Enqueue(command);
		}

		private void RunCalibrationCommand(CalibrationCommands command)
		{
			CalibrationStateChange?.Invoke(this, new CalibrationStateChangeEventArgs(CalibrationStates.ERROR, "Calibration is not available in this build: " + command));
		}

		public override void Cancel()
		{
			mCalibrationQueue.Clear();
			base.Cancel();
		}
	}
}
