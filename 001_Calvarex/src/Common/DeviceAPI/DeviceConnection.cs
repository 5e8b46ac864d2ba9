/*
 * Abstract base for a live link to one device. It holds a Stream that is already open and a
 * DeviceDetails record, and derived classes supply opening, speed negotiation, open state and
 * target queries. Construction stores the stream, stamps LastResponseTime, creates an empty
 * notification queue and picks DeviceDetails, either the one passed in or a device-specific
 * default, then overwrites its ConnectionMethod from the stream. Property changes on that
 * DeviceDetails are raised again as this object's own. Incoming notifications are queued by
 * NotificationReceived and later read by conversations such as JustListenConversation.
 */
namespace Calvarex.Common.DeviceAPI
{
    using Calvarex.Common.Utilities;
    using Calvarex.Common.Utilities.Streams;
    using Calvarex.Common.ViewModels;
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>Encapsulates device details and conversation execution against a device.</summary>
    /// <remarks>This class does not create and open connections to devices; this must be done using other means.</remarks>
    public abstract class DeviceConnection : ViewModelBase
    {
        /// <summary>
        /// Nothing in this class assigns it, so a subclass or caller must set it before CloseStream
        /// runs, because CloseStream calls through it.
        /// </summary>
        public ConnectionMethods StreamMethods;

        #region Protected Fields

        /// <summary>Stream used to communicate with the device.</summary>
        protected Stream stream;
        #endregion

        #region Constructors/Destructors

        /// <summary>
        /// Created empty in Init. NotificationReceived appends to it, and JustListenConversation
        /// reads it to decide what to acknowledge.
        /// </summary>
        public Queue<Notification> NotificationQueue;
        private bool cancel;

        #endregion Constructors/Destructors

        public abstract void OpenStream();

        public abstract bool NegotiateHighSpeed();

        public abstract bool IsOpen { get; set; }

        public abstract event EventHandler IsOpenChanged;

        public abstract bool QueryTarget();

        /// <summary>
        /// Called from the base constructor before any derived constructor body runs, so an
        /// override must not rely on fields that the derived constructor sets. The result must not
        /// be null, because Init writes ConnectionMethod on it at once.
        /// </summary>
        protected abstract DeviceDetails CreateDefaultDeviceDetails();

        public DeviceConnection(Stream stream, DeviceDetails deviceDetails = null)
        {
            Init(stream, deviceDetails);
        }

        #region Public Properties

        /// <summary>
        /// Details about the device.
        /// </summary>
        public DeviceDetails DeviceDetails { get; protected set; }
        #endregion


        #region Public Methods

        private void Init(Stream stream, DeviceDetails deviceDetails)
        {
            this.stream = stream;
            LastResponseTime = DateTime.UtcNow;
            NotificationQueue = new Queue<Notification>();
            if (deviceDetails == null)
            {
                DeviceDetails = CreateDefaultDeviceDetails();
            }
            else
            {
                DeviceDetails = deviceDetails;
            }
            // Runs after DeviceDetails is chosen, so a record passed in by the caller also has its
            // ConnectionMethod replaced by what the stream reports.
            DeviceDetails.ConnectionMethod = stream.GetConnectionMethod();
            // Subscribed once, at construction. The DeviceDetails setter is protected, so a
            // subclass that swaps the record later must subscribe the new one to keep forwarding.
            DeviceDetails.PropertyChanged += OnDeviceDetailsPropertyChanged;
        }

        private void OnDeviceDetailsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // pass it along
            NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Delegates the actual close to StreamMethods, then sets the abstract IsOpen to false.
        /// </summary>
        public void CloseStream(bool isPermanent)
        {
            StreamMethods.CloseStream(isPermanent);
            IsOpen = false;
        }

        /// <summary>
        /// Only enqueues and does not dequeue. It is internal virtual, so subclasses in this
        /// assembly can react before queuing or instead of it.
        /// </summary>
        internal virtual void NotificationReceived(Notification notification)
        {
            NotificationQueue.Enqueue(notification);
        }

        #endregion

        #region Properties

        /// <summary>
        /// These getters read through DeviceDetails. Their names match the DeviceDetails
        /// properties, so the forwarded change notifications cover them. Method is the exception,
        /// because its source property is named ConnectionMethod.
        /// </summary>
        public DeviceConstants.DeviceType DeviceType
        {
            get
            {
                return DeviceDetails.DeviceType;
            }
        }
        public Stream Stream
        {
            get
            {
                return stream;
            }
        }
        public string Serial
        {
            get
            {
                return DeviceDetails.Serial;
            }
        }
        public ushort ProtocolVersion
        {
            get
            {
                return DeviceDetails.ProtocolVersion;
            }
        }
        public string Firmware
        {
            get
            {
                return DeviceDetails.Firmware;
            }
        }
        public string Hardware
        {
            get
            {
                return DeviceDetails.Hardware;
            }
        }
        /// <summary>
        /// A plain stored flag, with no change notification and no locking.
        /// </summary>
        public bool Cancel
        {
            get
            {
                return this.cancel;
            }
            set
            {
                this.cancel = value;
            }
        }

        /// <summary>
        /// Set to the current UTC time at construction; after that, any code can update it through
        /// the public setter.
        /// </summary>
        public DateTime LastResponseTime { get; set; }
        public DeviceConstants.ConnectionMethod Method
        {
            get
            {
                return DeviceDetails.ConnectionMethod;
            }
        }

        #endregion Properties
    }
}
