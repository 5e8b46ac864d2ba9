/*
 * Declares the event delegates and argument types used to pass service notifications: base station
 * state and settings, radar readouts, calibration state, progress counts, device detail lists and
 * severity-tagged messages. Each delegate pairs a sender with one of these argument classes. All
 * argument classes except ReadoutEventArgs take their values in the constructor and expose them
 * read-only.
 */
using Calvarex.Common.REST;
using Calvarex.ObdeNo.DaldaTix;
using Calvarex.ObdeNo.Win.ServiceController;
using Calvarex.ObdeNo.Win.Settings;
using ObdeNo.IMUCalibration;
using System;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.WinClient.Service
{
    public delegate void CalibrationStateChangedEventHandler(object sender, CalibrationStateChangedEventArgs eventArgs);
    public delegate void ObdeNoDetailsEventHandler(object sender, ObdeNoDetailsEventArgs eventArgs);
    public delegate void MessageReceivedEventHandler(object sender, MessageEventArgs eventArgs);
    public delegate void ProgressUpdateEventHandler(object sender, ProgressUpdateEventArgs eventArgs);
    public delegate void ReadoutReceivedEventHandler(object sender, ReadoutEventArgs eventArgs);
    public delegate void ServiceSettingsEventHandler(object sender, ServiceSettingsEventArgs eventArgs);
    public delegate void ServiceStateEventHandler(object sender, ServiceStateEventArgs eventArgs);

    public class ServiceStateEventArgs : EventArgs
    {
        public BaseStationState State { get; }

        public ServiceStateEventArgs(BaseStationState newState)
        {
            this.State = newState;
        }
    }

    public class ServiceSettingsEventArgs : EventArgs
    {
        public BaseStationSettings Settings { get; }

        public ServiceSettingsEventArgs(BaseStationSettings newSettings)
        {
            this.Settings = newSettings;
        }
    }

    /// <summary>
    /// Unlike the other argument types, this one has public setters and no constructor, so its
    /// values are filled by object initializers and can still change after the event is raised.
    /// </summary>
    public class ReadoutEventArgs : EventArgs
    {
        public int RadarId { get; set; }
        public int Speed { get; set; }
        public string Serial { get; set; }
        public string Readout { get; set; }
    }

    public class CalibrationStateChangedEventArgs : EventArgs
    {
        public string Serial { get; }
        public CalibrationStates State { get; }
        public string Message { get; }

        /// <summary>
        /// The ionid argument is stored as Serial.
        /// </summary>
        public CalibrationStateChangedEventArgs(string ionid, CalibrationStates state, string message)
        {
            this.Serial = ionid;
            this.State = state;
            this.Message = message;
        }
    }

    public class ProgressUpdateEventArgs : EventArgs
    {
        public string ObdeNoId { get; }
        public string Action { get; }
        public int Count { get; }
        public int Total { get; }

        /// <summary>
        /// ionid is stored as ObdeNoId; Count and Total are passed through unchecked, so nothing
        /// here enforces Count not exceeding Total or either being non-negative.
        /// </summary>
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
        public IEnumerable<ObdeNoDetails> Details { get; }

        public ObdeNoDetailsEventArgs(IEnumerable<ObdeNoDetails> obdenoDetails)
        {
            // Only the reference is stored, so a lazy or mutable source sequence is enumerated, or
            // seen changed, by whoever reads Details later.
            this.Details = obdenoDetails;
        }
    }

    public class MessageEventArgs : EventArgs
    {
        /// <summary>
        /// The initializer is always overwritten by the constructor, so INFO applies only if that
        /// assignment were removed.
        /// </summary>
        public MessageType Severity { get; } = MessageType.INFO;
        public string Message { get; }

        /// <summary>
        /// Both values come from the caller, and message is not checked for null.
        /// </summary>
        public MessageEventArgs(MessageType severity, string message)
        {
            Severity = severity;
            Message = message;
        }
    }
}
