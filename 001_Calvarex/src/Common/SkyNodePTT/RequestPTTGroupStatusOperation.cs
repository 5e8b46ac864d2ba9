using Calvarex.Common.DeviceAPI;
using System.Collections.Generic;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// Operation driving the PTT Group Status query.
  /// Reports detailed information of each talk group.
  /// </summary>
  public class RequestPTTGroupStatusOperation : Operation
  {
    /// <summary>
    /// Both constructors create the list, so GroupInfos is never null unless a caller assigns null.
    /// </summary>
    public RequestPTTGroupStatusOperation ()
    {
      GroupInfos = new List<PTTGroupInfo> ();
    }

    public RequestPTTGroupStatusOperation ( OperationCompletedCallback callback ) : base ( callback )
    {
      GroupInfos = new List<PTTGroupInfo> ();
    }

    protected override bool RunOperation ()
    {
      // Cleared first so a rerun does not append a second set of groups to the first.
      GroupInfos.Clear();

      // Queries group numbers 0 to 14 one at a time; a failure on any group stops the run and
      // leaves the groups already read in the list.
      for(byte n = 0; n < 15; n++)
      {
        //create, configure and run a group status query
        RequestPTTGroupStatusConversation c; 
        c = new RequestPTTGroupStatusConversation ( n );

        bool success = c.Run ( connection );

        if ( !success )
        {
          return false;
        }

        GroupInfos.Add( c.GroupInfo );
      }

      return true;
    }

    public List<PTTGroupInfo> GroupInfos
    {
      get;
      set;
    }

  }
}
