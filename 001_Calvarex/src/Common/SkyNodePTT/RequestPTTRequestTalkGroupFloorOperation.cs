using Calvarex.Common.DeviceAPI;
using System;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// The operation driving the Request PTT Talk Group Floor operation.
  /// </summary>
  public class RequestPTTRequestTalkGroupFloorOperation : Operation
  {
    /// <summary>
    /// The group number is kept so every retry asks for the same group.
    /// </summary>
    public RequestPTTRequestTalkGroupFloorOperation( byte groupNumber, OperationCompletedCallback callback )
      : base ( callback )
    {
      GroupNumber = groupNumber;
    }

    protected override bool RunOperation ()
    {
      //create, configure and run a floor request
      RequestPTTRequestTalkGroupFloorConversation c; 
      c = new RequestPTTRequestTalkGroupFloorConversation( GroupNumber );

      bool success = c.Run ( connection );

	  // Caps the pending loop: at most 10 extra requests after the first, so at most 11 in all.
	  int RetriesLeft = 10; //Maximum number of PTT_Access_Pending retries before giving up.

      if( !success )
      {
        return false;
      }
      
      ResponseStatus = c.ResponseStatus;

      // A still-pending status after the cap is returned with success true, so callers must check
      // ResponseStatus as well.
      while (ResponseStatus == PTTRequestTalkGroupFloorResult.Pending)  //If this is your talkgroup and it is not available now, then retry until we get either success or failure.
      {
		// A new conversation for every retry, so each attempt sends its own request.
		c = new RequestPTTRequestTalkGroupFloorConversation( GroupNumber );
		
        // Writes straight to the console on every retry, with no delay between attempts.
        System.Console.WriteLine ( "Access Pending, retrying ..." );

        success = c.Run ( connection );

        if ( !success )
        {
          return false;
        }

        ResponseStatus = c.ResponseStatus;
		
		RetriesLeft--;
		
		if ( RetriesLeft == 0 )
		    break;
      }
      
      return success;
    }

    public byte GroupNumber
    {
      get;
      set;
    }

    public PTTRequestTalkGroupFloorResult ResponseStatus
    {
      get;
      set;
    }


  }
}
