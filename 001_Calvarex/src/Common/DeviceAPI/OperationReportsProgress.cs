/*
 * Extends Operation with an optional second callback that derived operations fire through
 * ReportProgress whenever they have something new to show. The callback is passed the operation
 * itself, so the listener reads the current state from it.
 */
using Calvarex.Common;

namespace Calvarex.Common.DeviceAPI
{
    public abstract class OperationReportsProgress : Operation
    {
        public delegate void OperationProgressChanged(Operation operation);

        /// <summary>
        /// The method to call when the operation made some progress. 
        /// </summary>
        private OperationProgressChanged progressUpdateCallback;

        /// <summary>
        /// No completion callback is set here, because the base parameterless constructor leaves it
        /// null.
        /// </summary>
        public OperationReportsProgress(OperationProgressChanged callback)
        {
            this.progressUpdateCallback = callback;
        }

        public OperationReportsProgress(OperationCompletedCallback completedCallback, OperationProgressChanged progressCallback) : base(completedCallback)
        {
            this.progressUpdateCallback = progressCallback;
        }


        protected void ReportProgress()
        {
            if (progressUpdateCallback != null)
                this.progressUpdateCallback(this);
        }

    }
}
