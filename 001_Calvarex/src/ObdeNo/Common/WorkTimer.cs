using System;
using System.Threading;

namespace Calvarex.ObdeNo.Common
{
    /// <summary>
    /// Calls back into the worker on a thread-pool timer; the first tick comes one second after
    /// construction, later ones every period unless work is pending.
    /// </summary>
    public class WorkTimer
    {
        private System.Threading.Timer _dequeueTimer;
        private IWorkCallback _callback;
        private int _periodMs;

        public WorkTimer(IWorkCallback cb, int timeout)
        {
            _periodMs = timeout;
            _callback = cb;
            StartWorkTimer();
        }

        private void StartWorkTimer()
        {
            // Start the timer. We are going to use an AutoResetEvent
            // to synchronize the callback thread with the main
            // thread.
            try
            {
                AutoResetEvent autoEvent = new AutoResetEvent(true);
                // The event is handed over as timer state, but the callback never reads it.
                _dequeueTimer = new System.Threading.Timer(new TimerCallback(TimerCallback), autoEvent, 1000, _periodMs);
            }
            catch (Exception e)
            {
                Logger.Error("StartWorkTimer() " + e.ToString());
            }
        }

        // This method is called by the timer delegate.
        public void TimerCallback(Object stateInfo)
        {
            // Disable the timer while the callback is executing
            _dequeueTimer.Change(Timeout.Infinite, Timeout.Infinite);

            // The timer is stopped during DoWork, so a slow worker never has two callbacks running
            // at once.
            _callback.DoWork();

            // Only re-enable the callback if the worker has more work to do
            if (_callback.WorkPending())
            {
                // Pending work shortens the next tick to 50 ms so a backlog drains quickly, then
                // falls back to the normal period.
                _dequeueTimer.Change(50, _periodMs);
            }
            else
            {
                _dequeueTimer.Change(_periodMs, _periodMs);
            }
        }
    }
}
