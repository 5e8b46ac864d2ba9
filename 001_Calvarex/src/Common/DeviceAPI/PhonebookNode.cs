namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// A node of a phonebook: a directory (NewSkyNode.PhonebookDir) or an entry (PhonebookEntry).
    /// </summary>
    public abstract class PhonebookNode
    {
        /// <summary>
        /// What a directory holds: only directories or only entries.
        /// </summary>
        public enum NodeType
        {
            ContainsDirectories,
            ContainsEntries
        }

        public abstract NodeType Type { get; }
    }
}
