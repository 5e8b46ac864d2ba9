namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// One phonebook slot: its index, a name and a phone number.
    /// </summary>
    public class PhonebookEntry : PhonebookNode
    {
        public PhonebookEntry(int index, string name, string phoneNumber, bool valid)
        {
            Index = index;
            Name = name;
            PhoneNumber = phoneNumber;
            Valid = valid;
        }

        public int Index { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }

        /// <summary>
        /// True for an entry read from a device.
        /// </summary>
        public bool Valid { get; set; }

        /// <summary>
        /// An entry is a leaf; it stands in a directory of entries.
        /// </summary>
        public override NodeType Type
        {
            get { return NodeType.ContainsEntries; }
        }
    }
}
