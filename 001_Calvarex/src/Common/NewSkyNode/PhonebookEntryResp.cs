using System;
using System.Text;
using System.IO;

using Newtonsoft.Json;

using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.NewSkyNode
{
    /// <summary>
    /// Wrapper class for collecting phonebook entry data.
    /// </summary>
    public class PhonebookEntryResp
    {
        public ushort Identifier;

        /// <summary>
        /// Maximum number of bytes read for the Phonebook Directory's name.
        /// </summary>
        public const byte MAX_NAME_LENGTH = 25;

        /// <summary>
        /// Maximum number of bytes read for the Phonebook Entry's number
        /// </summary>
        public const byte MAX_NUMBER_LENGTH = 16;

        /// <summary>
        /// Maximum number of bytes read for the Phonebook Entry's airport code.
        /// </summary>
        public const byte MAX_AIRPORT_CODE_LENGTH = 5;

	/// <summary>
	/// These placeholders are visible only until FromBytes overwrites them.
	/// </summary>
	private PhonebookEntryResp()
	{
        	Number = "invalid";
        	Priority = priority.PRIORITY_DEFAULT; 
        	Name = "name not set";
        	AirportCode = "invalid";
	}

        /// <summary>
        /// Explicit factory constructor for PhonebookEntryResp, to be used when 
        /// the data from the target has been parsed into bytes.
        /// </summary>
        /// <param name="bytes">The bytes of data in the form of a phonebook entry response payload.</param>
        public static PhonebookEntryResp FromBytes(byte[] bytes)
        {
            PhonebookEntryResp rval = new PhonebookEntryResp();
            byte offset = 0;

            // read in two-byte identifier (big-endian)
            rval.Identifier  = (ushort) (bytes[offset++] << 8);
            rval.Identifier += bytes[offset++];
            rval.Name = Encoding.ASCII.GetString(bytes, offset, MAX_NAME_LENGTH);
            // A field ends at its first NUL or fills its whole length. Spaces are trimmed after the
            // cut at the NUL.
            rval.Name = rval.Name.Split('\0')[0].Trim(' ');
            offset += MAX_NAME_LENGTH;

            rval.Number = Encoding.ASCII.GetString(bytes, offset, MAX_NUMBER_LENGTH);
            rval.Number = rval.Number.Split('\0')[0].Trim(' ');
            offset += MAX_NUMBER_LENGTH;

            // The priority byte is cast unchecked, so values outside the enum pass through as they
            // are.
            rval.Priority = (priority) bytes[offset++];
            rval.AirportCode = Encoding.ASCII.GetString(bytes, offset, MAX_AIRPORT_CODE_LENGTH);
            rval.AirportCode = rval.AirportCode.Split('\0')[0].Trim(' ');
            offset += MAX_AIRPORT_CODE_LENGTH;

            return rval;
        }

		/// <summary>
		/// Representation of this instance as a String.
		/// </summary>
        public override string ToString ()
        {
       	    StringBuilder rval = new StringBuilder();
    
             rval.AppendLine("Name:           " + Name);
             rval.AppendLine("  Number:       " + Number);
             rval.AppendLine(String.Format("  Priority:     {0}", Priority));
             rval.AppendLine("  Airport Code: " + AirportCode);

            return rval.ToString();
        }

        /// <summary>
        /// Telephone number associated with this entry in the target's phonebook.
        /// </summary>
        /// <value>Part of the PhonebookEntry's data.</value>
        public String Number { get; set; }

        /// <summary>
        /// Priority value for this entry in the target's phonebook.
        /// </summary>
        /// <value>Part of the PhonebookEntry's data.</value>
        public priority Priority { get; set; }
	
        /// <summary>
        /// Name for the entry.
        /// </summary>
        /// <value>Part of the PhonebookEntry's data.</value>
        public String Name { get; set; }

        /// <summary>
        /// Airport code associated with the entry. Can be blank.
        /// </summary>
        /// <value>Part of the PhonebookEntry's data.</value>
        public String AirportCode { get; set; }
    }
}
