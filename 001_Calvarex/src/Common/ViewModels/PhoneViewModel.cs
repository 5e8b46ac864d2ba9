/*
 * Tracks a phone call on a SkyNodeConnectionManager for the UI. It subscribes to the manager's
 * PropertyChanged and acts on each change of CurrentCallState. On each change it starts or stops a
 * one-second call timer and decides whether the in-call page shows the dialled number. It also
 * re-raises the CanAnswer, CanCall and CanHangup button states, which also depend on UIBusy. Typed
 * characters go through EnteredNumber, where FormatNumber cleans and reformats the whole string on
 * every change.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Timers;

using Calvarex.Common.DeviceAPI;

using Calvarex.Common.SkyNode;


namespace Calvarex.Common.ViewModels
{
    public class PhoneViewModel : ViewModelBase
    {
        /// <summary>
        /// If any of these appears in the text, FormatNumber returns it unchanged; for example
        /// "*123#" or "555,1" stay as typed.
        /// </summary>
        private static readonly char[] SpecialChars = new[] { '*', '#', ',', ';' };
        /// <summary>
        /// Fires every 1000 ms while enabled, since System.Timers.Timer repeats by default, and
        /// each tick adds one to CallDurationSeconds. The tick and its PropertyChanged event run on
        /// a thread-pool thread.
        /// </summary>
        private readonly Timer mInCallTimer = new Timer(1000);
        private String mDialedPhoneNumber = "";

        /// <summary>
        /// The last state acted on, starting at the enum's default value. It is used to ignore
        /// repeated notifications for the same state and to tell a connect that followed DIALING
        /// from one that did not.
        /// </summary>
        private DeviceConstants.CallState lastCallState;
        private long mCallDurationSeconds = 0;
        protected bool uiBusy = false;
        protected string enteredNumber;

        #region Properties

        public DeviceConstants.CallState CurrentCallState
        {
            get { return ConnectionManager.CurrentCallState; }
        }

        public SkyNodeConnectionManager ConnectionManager
        { get; protected set; }

        public bool UIBusy
        {
            get { return uiBusy; }
            // CanAnswer, CanHangup and CanCall all test the busy flag, so their notifications are
            // raised here too.
            set
            {
                uiBusy = value;
                NotifyPropertyChanged("UIBusy");
                NotifyPropertyChanged("CanAnswer");
                NotifyPropertyChanged("CanHangup");
                NotifyPropertyChanged("CanCall");

            }
        }

        public string EnteredNumber
        {
            get { return enteredNumber; }
            set
            {
                enteredNumber = FormatNumber(value);
                NotifyPropertyChanged("EnteredNumber");
            }
        }

        public long CallDurationSeconds
        {
            get { return mCallDurationSeconds; }
            protected set
            {
                mCallDurationSeconds = value;
                NotifyPropertyChanged("CallDurationSeconds");
            }
        }
        public bool IsCallTimerRunning
        {
            get { return mInCallTimer.Enabled; }
        }

        #endregion

        #region UI control

        public PhoneViewModel(SkyNodeConnectionManager connectionManager)
        {
            enteredNumber = "";
            SetConnectionManager(connectionManager);

            mInCallTimer.Elapsed += (sender, e) => CallDurationSeconds++;
        }

        /// <summary>
        /// Unsubscribes from any previous manager first so its call-state events stop reaching this
        /// instance. A null argument throws when subscribing.
        /// </summary>
        public void SetConnectionManager(SkyNodeConnectionManager connectionManager)
        {
            if (ConnectionManager != null)
                ConnectionManager.PropertyChanged -= ConnectionOnPropertyChanged;

            ConnectionManager = connectionManager;
            ConnectionManager.PropertyChanged += ConnectionOnPropertyChanged;
        }


        /// <summary>
        /// Its setter raises nothing, so ConnectionOnPropertyChanged raises the notification itself
        /// after each assignment.
        /// </summary>
        public bool ShowInCallPagePhoneNumber { get; protected set; }

        public string DialedPhoneNumber
        {
            get { return mDialedPhoneNumber; }
            set
            {
                mDialedPhoneNumber = value;
                NotifyPropertyChanged("DialedPhoneNumber");
            }
        }

        private void StartCallTimer()
        {
            if (!this.mInCallTimer.Enabled)
            {
                this.mInCallTimer.Start();
                this.NotifyPropertyChanged("IsCallTimerRunning");
            }
        }

        private void StopCallTimer()
        {
            if (this.mInCallTimer.Enabled)
            {
                this.mInCallTimer.Stop();
                this.NotifyPropertyChanged("IsCallTimerRunning");
            }
        }

        /// <summary>
        /// Outgoing call: IDLE to DIALING starts the timer and shows the number, DIALING to
        /// CONNECTED keeps both (the duration includes dialling time), and IDLE again zeroes and
        /// stops it. Incoming call: IDLE to RINGING keeps 0 with the number hidden, and RINGING to
        /// CONNECTED starts the timer with the number still hidden.
        /// </summary>
        private void ConnectionOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentCallState")
            {
                if (this.CurrentCallState != this.lastCallState)
                {
                    if (this.CurrentCallState == DeviceConstants.CallState.IDLE ||
                        this.CurrentCallState == DeviceConstants.CallState.RINGING)
                    {
                        this.CallDurationSeconds = 0;
                        this.StopCallTimer();

                        this.ShowInCallPagePhoneNumber = false;
                        NotifyPropertyChanged("ShowInCallPagePhoneNumber");
                    }
                    else
                    {
                        this.StartCallTimer();
                        // Every state other than IDLE and RINGING starts the timer. StartCallTimer
                        // ignores the call if the timer is already running, so the count is not
                        // restarted.
                        if (this.CurrentCallState == DeviceConstants.CallState.CONNECTED &&
                            this.lastCallState != DeviceConstants.CallState.DIALING)
                        {
                            this.ShowInCallPagePhoneNumber = false;
                            NotifyPropertyChanged("ShowInCallPagePhoneNumber");
                        }
                        else
                        {
                            this.ShowInCallPagePhoneNumber = true;
                            NotifyPropertyChanged("ShowInCallPagePhoneNumber");
                        }
                    }

                    this.lastCallState = this.CurrentCallState;

                    NotifyPropertyChanged("CurrentCallState");
                    NotifyPropertyChanged("CanAnswer");
                    NotifyPropertyChanged("CanCall");
                    NotifyPropertyChanged("CanHangup");
                }
            }
        }

        /// <summary>
        /// The character is appended to the already formatted text, and the whole string is
        /// formatted again. For example, "+1 555 123 4567" plus "8" cleans to twelve digits and
        /// becomes "+155512345678" with no spaces.
        /// </summary>
        public void CharEntered(char c)
        {
            this.EnteredNumber += c.ToString();
        }

        /// <summary>
        /// Does nothing here; it is virtual so a subclass can show the error.
        /// </summary>
        public virtual void NotifyError(string title, string message)
        {
        }
        #endregion

        #region button press actions
        public bool CanAnswer
        {
            get
            {
                return !UIBusy && CurrentCallState == DeviceConstants.CallState.RINGING;
            }
        }

        public bool CanCall
        {
            get
            {
                return !uiBusy &&
                    (CurrentCallState == DeviceConstants.CallState.IDLE ||
                     CurrentCallState == DeviceConstants.CallState.UNKNOWN);
            }
        }

        public bool CanHangup
        {
            get
            {
                return !UIBusy &&
                    (CurrentCallState == DeviceConstants.CallState.CONNECTED ||
                     CurrentCallState == DeviceConstants.CallState.RINGING ||
                        CurrentCallState == DeviceConstants.CallState.DIALING);
            }
        }
        #endregion

        // Formats a phone number as entered by the user
        public static string FormatNumber(string str)
        {
            // Empty input is returned as is; a null string throws at this Length check.
            if (str.Length == 0)
                return str;

            bool hasSpecial = false;

            if (str.IndexOfAny(SpecialChars) != -1)
                hasSpecial = true;

            string cleaned = CleanInput(str);
            string formatted = "";

            if (hasSpecial)
            {
                // return just input if it has special chars
                formatted = str;
            }
            else
            {
                // For "15551234567", which has eleven digits starting with 1, spaces go in at
                // indexes 2, 6 and 10 of "+15551234567", each counted after the previous insert,
                // giving "+1 555 123 4567". Other inputs only get the "+", so "4420" becomes
                // "+4420" and text with no digits becomes "+".
                formatted = '+' + cleaned;
                // Check for US number
                if (!hasSpecial
                    && cleaned.StartsWith("1")
                    && cleaned.Length == 11)
                {
                    formatted = formatted.Insert(2, " ");
                    formatted = formatted.Insert(6, " ");
                    formatted = formatted.Insert(10, " ");
                }
            }

            return formatted;
        }

        // Don't allow any non numbers or * or # to reach the number buffer
        static String CleanInput(String strIn)
        {
            // Replace invalid characters with empty strings.
            try
            {
                // Keeps only digits, '*' and '#'; spaces, '+' and letters are dropped. A match
                // taking over 1.5 seconds returns an empty string, which FormatNumber turns into
                // "+" when the input had no special characters.
                return Regex.Replace(strIn, @"[^0-9\*#]", "",
                                     RegexOptions.None, TimeSpan.FromSeconds(1.5));
            }
            catch (RegexMatchTimeoutException)
            {
                // If we timeout when replacing invalid characters,
                // we should return Empty.
                return String.Empty;
            }
        }
    }
}
