using System;
using System.Text;

namespace Calvarex.Common.NewSkyNode
{
	/// <summary>
	/// Wrapper class for collecting directory/file information sent by the target.
	/// </summary>
    public class PhonebookDirInfo
    {
        // Enumerated value to signal whether this object describes a directory or an entry
		public byte NodeType { get; set; }
		// Number of elements in the directory (if directory), or 0 (if entry)
		public byte NumElements { get; set; }

		/// <summary>
		/// Default constructor for the class.
		/// </summary>

        public PhonebookDirInfo() 
        {
            // Zero matches neither node type 1 nor 2, so an unfilled instance is reported as
            // invalid by the lister.
            NodeType    = 0;
            NumElements = 0;
        }

		/// <summary>
		/// Explicit Factory constructor for PhonebookDirInfo, 
		/// </summary>
        public static PhonebookDirInfo FromBytes(byte[] bytes)
        {
            PhonebookDirInfo rval = new PhonebookDirInfo();
            byte offset = 0;

            rval.NodeType = bytes[offset++];
            rval.NumElements = bytes[offset++];

            return rval;
        }

        /// <summary>
		/// Representation of the directory as a String, for use also as a log line.
		/// </summary>
		/// <returns>String describing the object.</returns>
        public override string ToString ()
        {
       	     StringBuilder rval = new StringBuilder();
    
             rval.AppendLine(String.Format("Type:        {0}", NodeType));
             rval.AppendLine(String.Format("NumElements: {0}", NumElements));

            return rval.ToString();
        }
    }
}
