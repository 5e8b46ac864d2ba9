using Calvarex.Common.DeviceAPI;

using Calvarex.Common.LFA;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// The LFAConnectionManager class is used to queue operations with an ObdeNo.
    /// From a user standpoint, this may only be used to queue a file upload.
    /// </summary>
    public class LFAConnectionManager : ConnectionManager
    {
        public LFAConnectionManager(DeviceConnection connection)
        {
        }
        /// <summary>
        /// This field backs ConfigUpdateInProgress; always set it through the property so that
        /// PropertyChanged is raised.
        /// </summary>
        private bool configUpdateInProgress;

        /// <summary>
        /// Queues a file to be uploaded to the ObdeNo. 
        /// </summary>
        public void QueueFileUpload(DeviceFile upload)
        {
            // Operations are only queued here; nothing in this class runs them.
            operationQueue.Add(new UploadFileOperation(upload));
        }

        public void QueueFileUpload(DeviceFile upload, OperationReportsProgress.OperationProgressChanged callback)
        {
            operationQueue.Add(new UploadFileOperation(upload, callback));
        }

        public void QueueFileUpload(DeviceFile upload, OperationReportsProgress.OperationProgressChanged callback, int phonebook)
        {
            operationQueue.Add(new UploadFileOperation(upload, callback, phonebook));
        }

        /// <summary>
        /// True if a config update is in progress, False otherwise.
        /// </summary>
        public bool ConfigUpdateInProgress 
        {
            get { return this.configUpdateInProgress; }
            // The internal setter means only this assembly can flip the flag.
            internal set 
            { 
                this.configUpdateInProgress = value;
                NotifyPropertyChanged("ConfigUpdateInProgress");
            }
        }
    }
}
