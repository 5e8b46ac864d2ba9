/*
 * Retries one item on a timer until a callback reports success or the attempts run out.
 * ProcessLater records the item's id in a set shared by all instances and starts the timer.
 * Timeout calls IRetryCallback.Retry with the stored user data, then either stops, re-arms the
 * timer, or gives up and logs. An id already in the set makes ProcessLater do nothing, so the same
 * item is never queued twice at once.
 */
using System;
using System.Timers;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common
{
    public class RetryFileTimer
    {
        string id_;
        int retryCounter_ = 0;
        int maxRetry_;
        int interval_;
        object userData_;
        IRetryCallback callback_;
        public void ProcessLater(int maxRetries, int intervalSecs, IRetryCallback callback, string uniqueId, object userData)
        {
            lock (ids_)
            {
                if (!ids_.Contains(uniqueId))
                {
                    id_ = uniqueId;
                    ids_.Add(id_);
                    maxRetry_ = maxRetries;
                    interval_ = intervalSecs;
                    callback_ = callback;
                    userData_ = userData;

                    timer_.Elapsed += Timeout;
                    timer_.Interval = intervalSecs * 1000;
                    timer_.Enabled = true;
                    retryCounter_++;
                }
            }
        }
        Timer timer_ = new Timer();
        /// <summary>
        /// Static and locked on every access, because timers of different instances raise Elapsed
        /// on thread-pool threads.
        /// </summary>
        static HashSet<string> ids_ = new HashSet<string>();
        private void Timeout(object sender, ElapsedEventArgs e)
        {
            // Disabling first keeps the timer from raising Elapsed again while Retry runs.
            timer_.Enabled = false;
            if (callback_.Retry(userData_))
            {
                lock (ids_)
                {
                    ids_.Remove(id_);
                }
                return; // succeeded
            }

            // retryCounter_ is 1 after ProcessLater, so the callback runs maxRetries times in all:
            // with 3, the failures at counts 1 and 2 re-arm the timer and the third gives up,
            // while 0 or 1 allow a single attempt.
            if (retryCounter_++ < maxRetry_)
            {
                timer_.Enabled = true;
                return; // try again.
            }
            // After the last attempt fails, the id is removed from ids_, so the same id can be
            // queued again.
            lock (ids_)
            {
                ids_.Remove(id_);
            }
            Logger.Error("Quit trying to reprocess item: " + id_);
        }
    }
}
