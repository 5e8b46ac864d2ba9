using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calvarex.ObdeNo.Common.Output.MsgPackObjects
{
    /// <summary>
    /// Describes a list of lists that contains time and parameter levels
    /// </summary>
    [DataContract]
    public class SampleGroup
    {
        /// <summary>
        /// Time relative to the UTC. This was correlated from the ION files and not on the TXT
        /// </summary>
        [DataMember(Order = 0, IsRequired = true, Name = "timestamps")]
        public List<long> Timestamps;

        /// <summary>
        /// Parameter values.  Each Key in this dictionary is an Entry from the Translation Template dictionary. 
        /// In this case the value is the list of values with the smae index as the timestamps.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true, Name = "samples")]
        public Dictionary<string, List<double>> Samples = new Dictionary<string, List<double>>();
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="timestamps"></param>
        public SampleGroup(List<long> timestamps) 
        { 
            // Stores the caller's list rather than copying it, so later changes to that list show
            // here.
            Timestamps = timestamps; 
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public SampleGroup() { }
    }
}
