/*
 * Polls a Windows service once a second through a timer and keeps its last status text, raising
 * ServiceStatusChanged only when that text differs from the previous one. Start and Stop send
 * commands to the service, show failures in a message box, then refresh at once so listeners see
 * the new state without waiting for the next tick.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using System.Windows;

namespace Calvarex.ObdeNo.WinClient.Service
{
    /// <summary>
    /// Manages RTLS service state
    /// </summary>
    public sealed class ObdeNoServiceController : IDisposable
    {
        Timer timer_ = null;
        ServiceController service_ = null;
        object status_lock_ = new object();
        /// <summary>
        /// Starts as text that no GetStatus result matches, so the first refresh always replaces
        /// it.
        /// </summary>
        string status_ = "No Status";

        /// <summary>
        /// Creates new instance
        /// </summary>
        public ObdeNoServiceController()
        {
            service_ = new ServiceController("ObdeNoBaseStation_r2");
            timer_ = new Timer(1000);
            timer_.Elapsed += RefreshServiceStatus;
            timer_.Start();

            // Refreshes synchronously so Status holds a real value before the constructor returns,
            // rather than after the first one-second tick.
            RefreshServiceStatus(this, null);
        }

        /// <summary>
        /// Current service status (Running, Not Installed, etc.)
        /// </summary>
        public string Status
        {
            get
            {
                lock (status_lock_)
                {
                    return status_;
                }
            }
        }

        /// <summary>
        /// Occurs when RTLS service status changed
        /// </summary>
        public event EventHandler ServiceStatusChanged;

        /// <summary>
        /// Compares by string content: Running followed by Running raises nothing, while Running
        /// followed by StopPending (shown as "Stopping") raises the event once.
        /// </summary>
        void RefreshServiceStatus(object sender, ElapsedEventArgs e)
        {
            var status = GetStatus();

            if (!status.Equals(status_))
            {
                status_ = status;

                if (ServiceStatusChanged != null)
                {
                    ServiceStatusChanged(this, new EventArgs());
                }
            }
        }

        string GetStatus()
        {
            try
            {
                // Discards the controller's cached state so the following Status read reflects the
                // service now.
                service_.Refresh();

                // Enum names become display text: StartPending turns into "Starting", StopPending
                // into "Stopping", and other names such as Running pass through unchanged.
                return service_.Status.ToString()
                    .Replace("StartPending", "Starting")
                    .Replace("StopPending", "Stopping");
            }
            catch (InvalidOperationException)
            {
                // The exception here is reported as the service not being installed.
                return "Not Installed";
            }
        }

        /// <summary>
        /// Starts service
        /// </summary>
        public void Start()
        {
            try
            {
                service_.Start();
            }
            catch (InvalidOperationException e)
            {
                MessageBox.Show(e.ToString(), "Error starting service");
            }
            RefreshServiceStatus(this, null);
        }

        /// <summary>
        /// Stops service
        /// </summary>
        internal void Stop()
        {
            try
            {
                // Stop is only requested when the service currently accepts it, so an already
                // stopped service is skipped without an error.
                if (service_.CanStop)
                {
                    service_.Stop();
                };
            }
            catch (InvalidOperationException e)
            {
                MessageBox.Show(e.ToString(), "Error stopping service");
            }
            RefreshServiceStatus(this, null);
        }


        /// <summary>
        /// Disposes object
        /// </summary>
        public void Dispose()
        {
            if (timer_ != null) timer_.Dispose();
            if (service_ != null) service_.Dispose();

            GC.SuppressFinalize(this);
        }
    }
}
