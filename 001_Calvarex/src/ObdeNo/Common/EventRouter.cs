/*
 * Broadcasts tagged events through one shared instance. FireGeneric wraps an event type id and a
 * payload in GenericEventArgs and raises GenericEvent directly on the calling thread. When no
 * handler is subscribed, nothing happens.
 */
using System;

namespace Calvarex.ObdeNo.Common
{
	public class EventRouter
	{
		public delegate void GenericEventHandler(object sender, GenericEventArgs args);
		public static readonly EventRouter Instance = new EventRouter();
		public event GenericEventHandler GenericEvent;
		public void FireGeneric(eventTypeIds et, object data)
		{
			GenericEventArgs args = new GenericEventArgs();
			args.eventId = et;
		    args.eventData = data;
			if(GenericEvent != null)
				GenericEvent(this, args);
		}
	}
	//===============================================================

	public class GenericEventArgs : EventArgs
	{
	    public eventTypeIds eventId;
	    public object eventData;
	}
}
