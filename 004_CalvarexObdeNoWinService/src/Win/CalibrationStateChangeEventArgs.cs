using System;
using ObdeNo.IMUCalibration;

namespace Calvarex.ObdeNo.Win
{
	/// <summary>
	/// A unit's calibration moved to State; Message says why.
	/// </summary>
	public class CalibrationStateChangeEventArgs : EventArgs
	{
		public CalibrationStates State { get; private set; }
		public string Message { get; private set; }

		public CalibrationStateChangeEventArgs(CalibrationStates state, string message)
		{
			State = state;
			Message = message;
		}
	}
}
