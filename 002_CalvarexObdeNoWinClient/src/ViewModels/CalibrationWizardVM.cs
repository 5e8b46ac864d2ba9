/*
 * Runs a step-by-step calibration wizard for one device serial. Each Next click sends the
 * ControlInterface command mapped to mCurrentState. State-change events for the same serial come
 * back into UpdatePage, which sets the page texts, buttons, callbacks and page index for the new
 * state. When Active turns false, OnPropertyChange sends Cancel while a cancel callback is set;
 * otherwise it sends the current state's command. When Active turns true, it redraws the page for
 * the last known state. mCurrentState is what ties the button handlers to the page that was last
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Calvarex.UI.ViewModels;
using Calvarex.ObdeNo.WinClient.Service;
using ObdeNo.IMUCalibration;

namespace Calvarex.ObdeNo.WinClient.ViewModels
{
	public class CalibrationWizardVM : WizardViewModel
	{
		const Int32 PAGECOUNT = 6;
		/// <summary>
		/// mActions maps a state to the command that Next sends for it. GETTING_GPS_FIX has no
		/// entry, and UpdatePage disables Next in that state.
		/// </summary>
		private delegate void SendCalibrationCommand (String serial);
		private Dictionary<CalibrationStates, SendCalibrationCommand> mActions;

		/// <summary>
		/// These keep the default handlers so SetDefaults can restore them after the SUCCESS and
		/// ERROR pages set CancelCallback to null.
		/// </summary>
		private EventHandler NextClickDefault;
		private EventHandler CancelClickDefault;

		private String mSerial;
		private CalibrationStates mCurrentState;

		public CalibrationStates CurrentState
		{
			get { return mCurrentState; }
		}

		public CalibrationWizardVM (String serial)
		{
			// The ControlInterface singleton raises this event for every device, so the handler
			// filters by serial.
			ControlInterface.Instance.CalibrationStateChanged += Instance_CalibrationStateChanged;
			this.mSerial = serial;
			InitializeActions ();
			NextClickDefault = this.OnNextButtonClick;
			CancelClickDefault = this.OnCancelClick;
			this.PageIndex = 1;
			this.PageCount = PAGECOUNT;
			this.PropertyChanged += OnPropertyChange;
		}

		private void OnCancelClick (object sender, EventArgs args)
		{
			this.Active = false;
		}

		private void Instance_CalibrationStateChanged (object sender, EventArgs eventArgs)
		{
			// Dispatcher.Invoke is synchronous: it runs this same handler on the UI thread, where
			// CheckAccess then returns true.
			if (App.Current.Dispatcher.CheckAccess ())
			{
				// We are on the UI thread, so we can modify the UI directly
				CalibrationStateChangedEventArgs args = eventArgs as CalibrationStateChangedEventArgs;
				if (args != null && mSerial == args.Serial)
					UpdatePage (args.State, args.Message);
			}
			else
			{
				// We are not on the UI thread, so we need to use Invoke to run the code on the UI thread
				App.Current.Dispatcher.Invoke (new EventHandler (Instance_CalibrationStateChanged), sender, eventArgs);
			}
		}

		private void InitializeActions ()
		{
			mActions = new Dictionary<CalibrationStates, SendCalibrationCommand> ();
			mActions.Add (CalibrationStates.IDLE, ControlInterface.Instance.CheckCalibrationPreconditions);
			mActions.Add (CalibrationStates.READY_FOR_FIX, ControlInterface.Instance.GetGPSFix);
			mActions.Add (CalibrationStates.READY_FOR_CALIBRATION, ControlInterface.Instance.GetCalibrationPoints);
			mActions.Add (CalibrationStates.COLLECTING_POINTS, ControlInterface.Instance.FinishCalibrationCollection);
			mActions.Add (CalibrationStates.WAITING_FOR_SAVE_CONFIRMATION, ControlInterface.Instance.ApplyCalibration);
			mActions.Add (CalibrationStates.SUCCESS, ControlInterface.Instance.DoneCalibration);
			// SUCCESS and ERROR both end the session with the same command.
			mActions.Add (CalibrationStates.ERROR, ControlInterface.Instance.DoneCalibration);
		}

		public void OnNextButtonClick (object sender, EventArgs ea)
		{
			// The end-page check is taken before the command runs, because a state change raised
			// during the command could already change mCurrentState.
			Boolean isLastPage = mCurrentState == CalibrationStates.ERROR || mCurrentState == CalibrationStates.SUCCESS;
			mActions[mCurrentState].Invoke (this.mSerial);
			// Setting Active to false goes through OnPropertyChange, which sends the closing
			// command.
			if (isLastPage)
				this.Active = false;
		}

		void OnPropertyChange (object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Active")
			{
				if (!this.Active)
				{
					// CancelCallback is null only on the SUCCESS and ERROR pages, so closing from
					// those pages sends DoneCalibration rather than Cancel.
					if (this.CancelCallback != null)
						ControlInterface.Instance.Cancel (this.mSerial);
					else
						mActions[mCurrentState].Invoke (this.mSerial);
				}
				else
				{
					UpdatePage (mCurrentState, null);
				}
			}
		}

		void SetDefaults ()
		{
			// These reset the buttons and handlers that the SAVE, SUCCESS and ERROR pages change.
			EnableNextButton = true;
			NextButtonText = "Next";
			CancelButtonText = "Cancel";
			this.NextCallback = NextClickDefault;
			this.CancelCallback = CancelClickDefault;
		}

		public void UpdatePage (CalibrationStates state, String message)
		{
			// The state is stored first so that the next Next click or close uses the command for
			// the page that is now shown.
			mCurrentState = state;
			switch (state)
			{
				case CalibrationStates.IDLE:
					SetDefaults ();
					SetPageProperties ("ObdeNo Calibration Wizard", "WARNING: This process will OVERWRITE the ObdeNo's current calibration. If the calibration fails or is canceled, old data CANNOT be restored. Please ensure that this is what you want to do before continuing.", "Click \"Next\" to check the calibration prerequisites.", -1);
					break;

				case CalibrationStates.READY_FOR_FIX:
					SetPageProperties ("GPS Location required", null, "Please ensure that the vehicle with the ObdeNo GPS Antenna has a clear view of the sky so it can obtain a fix.\n\nClick \"Next\" to get the current GPS Location.", 1);
					break;

				// This case does not call SetDefaults, so the cancel handler set by an earlier
				// page stays in effect.
				case CalibrationStates.GETTING_GPS_FIX:
					SetPageProperties ("Waiting for GPS Location...", null, "Please wait while the ObdeNo attempts to capture the GPS location. This may take a minute or two." + (message != null ? "\n\n" + message : ""), 2);
					EnableNextButton = false;
					break;

				case CalibrationStates.READY_FOR_CALIBRATION:
					SetDefaults ();
					SetPageProperties ("Ready for Calibration", null, "This next step will require you to rotate the vehicle to collect points for calibration.\n\nClick \"Next\" begin gathering calibration points.", 3);
					this.PageIndex = 3;
					break;

				case CalibrationStates.COLLECTING_POINTS:
					// Next appears only once the progress message mentions the variance, matched
					// case-insensitively. For example, "Normalized variance: 0.02" sets showNext
					// to true; a null or empty message shows "No data collected so far." and keeps
					// Next disabled.
					Boolean showNext = message != null && message.ToLower ().Contains ("normalized variance");
					SetPageProperties ("Gathering Calibration Points...", null, "Please rotate the aircraft. \n\n" + (message != null && message != "" ? message : "No data collected so far.") + (showNext ? "\n\nClick \"Next\" when the rotation is finished." : ""), 4);
					this.PageIndex = 4;
					// EnableNextButton is set only when its value has to change.
					if (EnableNextButton && !showNext)
						EnableNextButton = false;
					else if (!EnableNextButton & showNext)
						EnableNextButton = true;
					break;

				case CalibrationStates.WAITING_FOR_SAVE_CONFIRMATION:
					SetDefaults ();
					SetPageProperties ("Confirm Calibration Save", null, "The collected data is valid and ready to be saved to the IMU.\n\n" + (message != null ? message + "\n" : "") + "Click \"Save\" to apply the new calibration.", 5);
					NextButtonText = "Save";
					break;

				case CalibrationStates.SUCCESS:
					SetPageProperties ("Calibration Successful", null, "The calibration was successful!\n\n" + (message != null ? message + "\n\n" : "") + "Click \"Finish\" to close this wizard.", 6);
					// A null CancelCallback is what tells OnPropertyChange to send DoneCalibration
					// when the wizard closes.
					this.CancelCallback = null;
					NextButtonText = "Finish";
					break;

				case CalibrationStates.ERROR:
					SetDefaults ();
					// This passes the message as the warning text and -2 as the page index, so the
					// page index of the step that failed is kept.
					SetPageProperties ("Calibration Error", message, "An error occurred during calibration. Please try again. If the problem persists, contact Calbefen for support.", -2);
					this.CancelCallback = null;
					NextButtonText = "Close";
					break;
			}
		}

		/// <summary>
		/// A pageIndex of -2 means the current PageIndex is left as it is; any other value,
		/// including -1, is assigned.
		/// </summary>
		void SetPageProperties (String title, String warning, String description, Int32 pageIndex = -2)
		{
			TitleText = title;
			WarningText = warning;
			DescriptionText = description;
			if (pageIndex != -2)
				this.PageIndex = pageIndex;
		}
	}
}
