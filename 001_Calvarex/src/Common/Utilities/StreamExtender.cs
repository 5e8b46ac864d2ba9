/*
 * Tags individual streams with a StreamDescriptionAttribute through TypeDescriptor and reads its
 * fields back, falling back to fixed defaults when a stream carries none.
 */
using System.ComponentModel;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.Utilities
{
	public static class StreamExtender
	{
		public static void SetDescription(this System.IO.Stream s, 
			DeviceConstants.ConnectionMethod method, 
			string streamDescription, 
			string connectionName = "This stream does not support speed negotiation")
		{
			// AddAttributes attaches the attribute to this stream object rather than to its type,
			// so other streams of the same class are unaffected.
			TypeDescriptor.AddAttributes(s, new StreamDescriptionAttribute(method, streamDescription, connectionName));			
		}
		
		public static string GetDescription(this System.IO.Stream s)
		{
			// Only the first StreamDescriptionAttribute found is used.
			foreach (var a in TypeDescriptor.GetAttributes(s))
		    {
		        if (a is StreamDescriptionAttribute)
		        {
		            return ((StreamDescriptionAttribute)a).Description;
		        }
		    }
		
		    return "Stream of unknown provenance";
		}
		
		public static DeviceConstants.ConnectionMethod GetConnectionMethod(this System.IO.Stream s)
		{
			foreach (var a in TypeDescriptor.GetAttributes(s))
			{
				if (a is StreamDescriptionAttribute)
				{
					return ((StreamDescriptionAttribute)a).ConnectionMethod;
				}
			}
			
			return DeviceConstants.ConnectionMethod.Unknown;
		}
		
		public static string GetStreamReopenName(this System.IO.Stream s)
		{
			foreach (var a in TypeDescriptor.GetAttributes(s))
		    {
		        if (a is StreamDescriptionAttribute)
		        {
		            return ((StreamDescriptionAttribute)a).SpeedNegotiationReopenHandle;
		        }
		    }
		
		    // Matches the default connectionName of SetDescription, so a stream described without
		    // a name and an undescribed stream give the same text.
		    return "This stream does not support speed negotiation";
		}
	}
}
