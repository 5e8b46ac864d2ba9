using System.Threading.Tasks;

namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Resets the device and, if asked, waits for it to reboot and then polls until it answers
    /// again.
    /// </summary>
    public class ResetOperation : OperationReportsProgress
    {
        #region Private Methods

        private bool reconnect;
        private bool isRebooting;
        private string userFeedback;
        #endregion

        /// <summary>
        /// Create a new ResetOperation
        /// </summary>
        public ResetOperation(bool reconnect) : base(null)
        {
            this.reconnect = reconnect;
        }

        /// <summary>
        /// Create a new ResetOperation
        /// </summary>
        /// <param name="callback">The method to call when the Reset is completed.</param>
        public ResetOperation(bool reconnect, OperationCompletedCallback callback) : base(callback, null)
        {
            this.reconnect = reconnect;
        }

        /// <summary>
        /// Create a new ResetOperation
        /// </summary>
        /// <param name="callback">The method to call when the Reset is completed.</param>
        /// <param name="progressCallback">The method to call when the Reset made some progress.</param>
        public ResetOperation(bool reconnect, OperationCompletedCallback callback, 
            OperationProgressChanged progressCallback) : base(callback, progressCallback)
        {
            this.reconnect = reconnect;
        }

        #region  Properties

        /// <summary>
        /// If true, indicates to the user that the device is rebooting.
        /// </summary>
        public bool IsRebooting
        {
            get
            {
                return isRebooting;
            }
            // Every change triggers ReportProgress, so each assignment in RunOperation reaches the
            // progress callback.
            private set
            {
                this.isRebooting = value;
                ReportProgress();
            }
        }

        /// <summary>
        /// If not null, indicates to the user that the device is in some state.
        /// </summary>
        public string UserFeedback
        {
            get
            {
                return userFeedback;
            }
            private set
            {
                this.userFeedback = value;
                ReportProgress();
            }
        }
        #endregion

        protected override bool RunOperation()
        {
            var conv = new ResetConversation();
            var result = conv.Run(this.connectionManager.Connection);


            // Without reconnect the operation ends as soon as the reset command succeeds, and the
            // stream is left as it was.
            if (result == false) { return false; }
            else if (reconnect == false) { return result; }
            else
            {
                IsRebooting = true;
                // wait for device to re-enumerate
                this.connection.CloseStream(false);
                this.UserFeedback = "Rebooting...";
                // A fixed 30 s blocking wait on the calling thread, followed by up to 15 polls one
                // second apart, so up to about 45 s in all.
                Task.Delay(30000).Wait();
                IsRebooting = false;
                this.UserFeedback = "Reconnecting...";
                int count = 0;
                bool reconnected = false;
                // The stream is opened once, and each poll only queries the target.
                this.connection.OpenStream();
                do
                {
                    count++;
                    Task.Delay(1000).Wait();
                    if (this.connection.QueryTarget()) // if we found something, stop trying
                    {
                        // An ObdeNo connection has its high-speed mode negotiated again after the
                        // reboot, before being handed back to the manager.
                        if(this.connection is ObdeNo.ObdeNoConnection)
                            ((ObdeNo.ObdeNoConnection)this.connection).NegotiateHighSpeed();
                        // Hands the reopened connection back to the manager, so later operations
                        // use it.
                        this.connectionManager.SetConnection(this.connection);
                        reconnected = true;
                    }
                } while (!reconnected && count < 15); // keep trying once a second for up to 15 seconds
                // False means no reply came within 15 polls; the stream is left open.
                return reconnected;



            }
        }

    }
}
