namespace Calvarex.Common.DeviceAPI
{
    using System.Collections.Generic;

    /// <summary>
    /// Local store of partly downloaded files, so DownloadAllFilesConversation can resume them.
    /// </summary>
    public interface ILocalFileStorage
    {
        Dictionary<string, int> GetPartialFileNames(DeviceConstants.Directory directory);

        byte[] LoadPartialFile(string filename, DeviceConstants.Directory directory);

        void AppendPartialFile(string filename, byte[] bytes, DeviceConstants.Directory directory);

        void PartialFileCompleted(string filename, DeviceConstants.Directory directory);
    }
}
