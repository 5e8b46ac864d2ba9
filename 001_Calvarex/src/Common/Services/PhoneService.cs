/*
 * Turns phone actions into device operations. Each public method marks the view model busy, queues
 * an operation on the connection manager, then calls PumpQueues so the operation runs. The
 * completion callbacks clear the busy flag and keep DialedPhoneNumber current. A failed dial
 * reports an error through the view model. The view model and connection manager are shared by
 * every call and are replaced through their setters.
 */
using System;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;
using Calvarex.Common.ViewModels;

namespace Calvarex.Common.Services
{
  public class PhoneService : IPhoneService
  {
    public virtual PhoneViewModel PhoneViewModel { get; set; }
    public virtual ConnectionManager ConnectionManager { get; set; }

    public PhoneService ( PhoneViewModel phoneViewModel, ConnectionManager connectionManager )
    {
      PhoneViewModel = phoneViewModel;
      ConnectionManager = connectionManager;
    }

    /// <summary>Answers the call.</summary>
    public void AnswerCall ()
    {
      // UIBusy stays true until the queued operation's callback runs, so the busy state covers the
      // whole device round trip.
      PhoneViewModel.UIBusy = true;

      ConnectionManager.QueueOperation ( new AnswerVoiceCallOperation ( operation => PhoneViewModel.UIBusy = false ) );
      ConnectionManager.PumpQueues ();
    }

    /// <summary>Dials the specified number.</summary>
    /// <param name="number">Number.</param>
    public void DialNumber ( string number )
    {
      PhoneViewModel.UIBusy = true;

      // ensure we have a + sign
      if(!number.StartsWith( "+" ))
      {
        if(!number.StartsWith("00"))
        {
          number = "+" + number;
        }
      }

      var completed = new Operation.OperationCompletedCallback ( BeginCallCompleteCallback );

      ConnectionManager.QueueOperation ( new BeginVoiceCallOperation ( number, completed ) );
      ConnectionManager.PumpQueues ();
    }

    /// <summary>
    /// Runs when the dial finishes, whether or not it succeeded. It clears UIBusy first, so the UI
    /// is released even when an error follows.
    /// </summary>
    void BeginCallCompleteCallback(Operation operation)
    {
      var op = operation as BeginVoiceCallOperation;
      PhoneViewModel.UIBusy = false;
      // Falls back to an empty string if the completed operation is not a BeginVoiceCallOperation.
      PhoneViewModel.DialedPhoneNumber = op?.PhoneNumber ?? "";

      if ( operation.Result == false )
      {
        var message = "The call could not be completed. Please try again.";
        // When the device returned status text, that text replaces the generic failure message.
        if(op?.ResponseStatus != null)
        {
          message = op.ResponseStatus;
        }

        PhoneViewModel.NotifyError ( "Unable to start call", message );
      }
    }

    /// <summary>Hang up the phone.</summary>
    public void HangupPhone ()
    {
      PhoneViewModel.UIBusy = true;

      // Hanging up clears the dialed number, but only once the device operation completes.
      ConnectionManager.QueueOperation ( new EndVoiceCallOperation ( operation => { PhoneViewModel.DialedPhoneNumber = ""; PhoneViewModel.UIBusy = false; } ) );
      ConnectionManager.PumpQueues ();
    }
  }
}
