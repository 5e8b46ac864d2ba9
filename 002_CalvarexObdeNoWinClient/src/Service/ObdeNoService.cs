using Calvarex.Common.REST;
using Calvarex.ObdeNo.WinClient.Models;
using System;

namespace Calvarex.ObdeNo.WinClient.Service
{
    /// <summary>
    /// These delegates carry the service's notifications; each pairs with one of the event argument
    /// types below.
    /// </summary>
    public delegate void CalibrationStateChangedEventHandler(object sender, CalibrationStateChangedEventArgs eventArgs);
    public delegate void ObdeNoDetailsEventHandler(object sender, ObdeNoDetailsEventArgs eventArgs);
    public delegate void MessageReceivedEventHandler(object sender, MessageEventArgs eventArgs);
    public delegate void ProgressUpdateEventHandler(object sender, ProgressUpdateEventArgs eventArgs);
    public delegate void ReadoutReceivedEventHandler(object sender, ReadoutEventArgs eventArgs);
    public delegate void ServiceSettingsEventHandler(object sender, ServiceSettingsEventArgs eventArgs);
    public delegate void ServiceStateEventHandler(object sender, ServiceStateEventArgs eventArgs);

    /// <summary>
    /// The event argument types below are immutable except ReadoutEventArgs, so handlers cannot
    /// alter what other subscribers see.
    /// </summary>
    public class ServiceStateEventArgs : EventArgs
    {
        public Constants.ServiceState State { get; }

        public ServiceStateEventArgs(Constants.ServiceState newState)
        {
            this.State = newState;
        }
    }

    public class ServiceSettingsEventArgs : EventArgs
    {
        public AppSettingsModel Settings { get; }

        public ServiceSettingsEventArgs(AppSettingsModel newSettings)
        {
            this.Settings = newSettings;
        }
    }

    /// <summary>
    /// Readouts use settable properties and no constructor, so both values default to zero unless
    /// set.
    /// </summary>
    public class ReadoutEventArgs : EventArgs
    {
        public int RadarId { get; set; }
        public int Speed { get; set; }
    }

    public class CalibrationStateChangedEventArgs : EventArgs
    {
        public string ObdeNoId { get; }
        public Constants.CalibrationState State { get; }

        public CalibrationStateChangedEventArgs(string ionid, Constants.CalibrationState state)
        {
            this.ObdeNoId = ionid;
            this.State = state;
        }
    }

    /// <summary>
    /// Count and Total are passed through as given; a consumer computing a fraction must guard
    /// against a zero Total, e.g. 3 of 0.
    /// </summary>
    public class ProgressUpdateEventArgs : EventArgs
    {
        public string ObdeNoId { get; }
        public string Action { get; }
        public int Count { get; }
        public int Total { get; }

        public ProgressUpdateEventArgs(string ionid, string action, int count, int total)
        {
            this.ObdeNoId = ionid;
            this.Action = action;
            this.Count = count;
            this.Total = total;
        }
    }

    public class ObdeNoDetailsEventArgs : EventArgs
    {
        public ObdeNoModel ObdeNoDetails { get; }

        public ObdeNoDetailsEventArgs(ObdeNoModel obdenoDetails)
        {
            this.ObdeNoDetails = obdenoDetails;
        }
    }

    public class MessageEventArgs : EventArgs
    {
        /// <summary>
        /// The initializer is always overwritten by the constructor, so Normal applies only if that
        /// assignment were removed.
        /// </summary>
        public MessageSeverity Severity { get; } = MessageSeverity.Normal;
        public string Message { get; }

        public MessageEventArgs(MessageSeverity severity, string message)
        {
            Severity = severity;
            Message = message;
        }
    }
}
