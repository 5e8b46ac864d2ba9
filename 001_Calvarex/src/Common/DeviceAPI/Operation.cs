using System;
using Calvarex.Common;

namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Base for a single device action: Run records the result and any exception, then fires the
    /// completion callback.
    /// </summary>
    public abstract class Operation
    {
        public delegate void OperationCompletedCallback(Operation operation);

        // the connection manager that handles this connection
        protected ConnectionManager connectionManager;

        // Our connection with the device.
        protected DeviceConnection connection { get { return connectionManager.Connection; } }

        // Result flag; false if error
        private bool result;
        public bool Result { get { return result; } }

        // if we failed, this will contain the exception
        private Exception exception;
        public Exception Exception { get { return exception; } }

        // callback to call when we're done
        protected OperationCompletedCallback callback;

        /// <summary>
        /// Create a new Operation
        /// </summary>
        public Operation() { }
        /// <summary>
        /// Create a new Operation.
        /// </summary>
        /// <param name="callback">The method to call when the operation is completed.</param>
        public Operation(OperationCompletedCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Executes the operation.
        /// </summary>
        /// <param name="connectionManager">Handles connection to a DeviceConnection</param>
        public void Run(ConnectionManager connectionManager)
        {
            // Must be set before RunOperation, because subclasses reach the device only through
            // connection.
            this.connectionManager = connectionManager;
            try
            {
                result = RunOperation();
            }
            catch (Exception ex)
            {
                // The exception is recorded before the rethrow so the callback in finally can
                // inspect it.
                exception = ex;
                result = false;
                // The caller still gets the exception; Result and Exception are for the callback.
                throw;
            }
            finally
            {
                // Runs on success, false return and exception alike, so the callback fires exactly
                // once per Run.
                if (callback != null)
                    callback(this);
            }
        }


        #region Abstract Methods
        abstract protected bool RunOperation();
        #endregion
    }
}
