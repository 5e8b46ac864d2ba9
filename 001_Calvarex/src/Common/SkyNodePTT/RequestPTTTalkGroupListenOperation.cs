/*
 * Runs a single talk-group listen conversation for the group number given at construction. On
 * success it copies the conversation's status byte into ResponseStatus.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
  /// <summary>
  /// The operation driving the Talk Group Listen operation.
  /// </summary>
  public class RequestPTTTalkGroupListenOperation : Operation
  {
    public RequestPTTTalkGroupListenOperation(byte groupNumber, OperationCompletedCallback callback) : base ( callback )
    {
      GroupNumber = groupNumber;
    }

    protected override bool RunOperation ()
    {
      RequestPTTTalkGroupListenConversation c;
      c = new RequestPTTTalkGroupListenConversation( GroupNumber );

      bool success = c.Run ( connection );
      // On failure ResponseStatus keeps its previous value, which is zero for a new operation, and
      // the operation reports false.
      if (!success)
      {
        return false;
      }

      ResponseStatus = c.ResponseStatus;
      
      return success;
    }

    public byte GroupNumber
    {
      get;
      set;
    }

    public byte ResponseStatus
    {
      get;
      set;
    }

  }
}
