/*
 * Read-only view model over an ENodeConnectionManager whose properties read the manager each time
 * they are accessed; the class raises no change notifications of its own.
 */
using Calvarex.Common.ENode;
using Calvarex.Common.Utilities;
using Calvarex.Common.Utilities.Streams;

namespace Calvarex.Common.ViewModels
{
    public class ENodeViewModel : ViewModelBase
    {
        private ENodeConnectionManager mConnection;
        /// <summary>
        /// No null check; with a null manager every getter throws NullReferenceException.
        /// </summary>
        public ENodeViewModel(ENodeConnectionManager connection)
        {
            mConnection = connection;
        }

        public string Serial
        {
            get { return mConnection.Serial; }
        }

        public string FirmwareVersion
        {
            get { return mConnection.Serial; }
        }

        public string ConfigVersion
        {
            get { return mConnection.Serial; }
        }
    }
}
