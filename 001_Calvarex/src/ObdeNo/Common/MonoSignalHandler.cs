/*
 * Blocks the calling thread until SIGINT or SIGTERM arrives, then raises the static exitDelegate_
 * event once and returns. SIGHUP and SIGUSR2 are only logged and reset, after which waiting
 * continues. Handlers must be added to exitDelegate_ before WaitForExit is called, since the event
 * is raised on the waiting thread just before the wait ends.
 */
using System;
using Mono.Unix;
using Mono.Unix.Native;

namespace Calvarex.ObdeNo.Common
{
    public class MonoSignalHandler
    {
        public delegate void ExitDelegate();
        public static event ExitDelegate exitDelegate_;

        /// <summary>
        /// Errors from creating or waiting on the signals are logged, not rethrown, so this method
        /// also returns on failure.
        /// </summary>
        public static void WaitForExit()
        {
            try
            {
                WaitForSignal();
            }
            catch (Exception ex)
            {
                Logger.Error("WaitForExit() " + ex);
            }
        }

        static private void WaitForSignal()
        {
            UnixSignal sigint = new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT);
            UnixSignal sigterm = new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM);
            UnixSignal sighup = new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGHUP);
            UnixSignal sigusr2 = new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGUSR2);

            UnixSignal[] signals = new UnixSignal[]
            {
                sigint,
                sigterm,
                sighup,
                sigusr2,
			};

            bool running = true;

            while (running)
            {
                // Wait for a signal to be delivered
                int id = Mono.Unix.UnixSignal.WaitAny(signals);
                // WaitAny returns the index of a delivered signal; an out-of-range result is
                // ignored and the loop waits again.
                if (id >= 0 && id < signals.Length)
                {
                    Logger.Info("Signal: " + signals[id].Signum);
                    // SIGINT and SIGTERM are checked before SIGHUP and SIGUSR2, so when several
                    // are set at once, the exit path wins.
                    if (sigint.IsSet || sigterm.IsSet)
                    {
                        // Both are reset so neither stays IsSet.
                        sigint.Reset();
                        sigterm.Reset();
                        if (exitDelegate_ != null)
                            exitDelegate_();
                        Logger.Info("Stopping...");
                        running = false;
                    }
                    else if (sighup.IsSet)
                    {
                        Logger.Info("Signal hup.IsSet(?)");
                        sighup.Reset();
                    }
                    else if (sigusr2.IsSet)
                    {
                        sigusr2.Reset();
                        Logger.Info("Signal usr2.IsSet(?)");
                    }
                }
            }
        }
    }
}
