/*
 * StreamExtender attaches this attribute to stream instances to record how each one connects, a
 * readable description, and a handle for reopening the stream at another speed.
 */
using System.ComponentModel;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.Utilities
{
	public class StreamDescriptionAttribute : DescriptionAttribute
	{
	    DeviceConstants.ConnectionMethod method;
	    public DeviceConstants.ConnectionMethod ConnectionMethod
	    {
	        get
	        {
	            return method;
	        }
	    }
	    
	    string speedNegotiationReopenHandle;
	    
	    public string SpeedNegotiationReopenHandle
	    {
	        get
	        {
	            return speedNegotiationReopenHandle;
	        }
	    }
	    
	    public StreamDescriptionAttribute(DeviceConstants.ConnectionMethod method, string description, string connectionName) : base(description)
	    {
	        this.method = method;
	        // The connectionName argument is stored as the reopen handle that GetStreamReopenName
	        // reads back.
	        this.speedNegotiationReopenHandle = connectionName;
	    }
	}
}
