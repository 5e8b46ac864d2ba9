/*
 * Filters log messages by level and forwards them to a single platform ILogger held by a lazily
 * created singleton. Every static method reads Instance, so the first call of any of them creates
 * the logger at level Info. SetImplementation must run before messages go anywhere, since until
 * then every write and Close is silently dropped. Levels order as Debug < Info < Warn < Error, and
 * a message is written when the current level is at or below the message's own level.
 */
using System;
using System.Collections.Concurrent;

namespace Calvarex.Common.Utilities
{
    public class Logger
    {
        private static Logger mInstance;
        public static Logger Instance
        {
            get
            {
                if (mInstance == null)
                {
                    mInstance = new Logger();
                    mInstance.LogLevel = Level.Info;
                }
                return mInstance;
            }
        }

        public static void SetLevel(Level level)
        {
            Logger.Instance.LogLevel = level;
        }

        private ILogger platformImplementation = null;

        /// <summary>
        /// Only the first implementation is kept and later calls are ignored, so the logging target
        /// cannot be swapped once it is set.
        /// </summary>
        public static void SetImplementation(ILogger impl)
        {
            if (Instance.platformImplementation == null)
            {
                Instance.platformImplementation = impl;
            }
        }

        public enum Level
        {
            Debug,
            Info,
            Warn,
            Error
        }

        public Level LogLevel {get;set;}

        /// <summary>
        /// Passed straight to the implementation, so it has no effect before one is set.
        /// </summary>
        public static void SetSpecialProject(string project, bool addUniqueSuffix = false, bool suppressLoggingToFile = false)
        {
            Logger.Instance.platformImplementation?.SetSpecialProject(project, addUniqueSuffix, suppressLoggingToFile);
        }

        public static void Debug(string str, params object[] args)
        {
            if (Logger.Instance.LogLevel <= Level.Debug)
            {
                // string.Format runs only when arguments are given. A message with literal braces
                // and no arguments is therefore written unchanged, while braces used together with
                // arguments must be escaped, or Format throws FormatException.
                Instance.platformImplementation?.Write(Level.Debug, (args != null && args.Length > 0) ? string.Format(str, args) : str);
            }
        }

        public static void DebugEx(string str, Exception ex, params object[] args)
        {
            if (Logger.Instance.LogLevel <= Level.Debug)
            {
                if (args != null && args.Length > 0)
                {
                    // The exception's ToString, with its type, message and stack trace, goes on a
                    // new line after the message.
                    Instance.platformImplementation?.Write(Level.Debug, string.Format(str, args) + System.Environment.NewLine +ex.ToString());
                }
                else
                {
                    Instance.platformImplementation?.Write(Level.Debug, str + System.Environment.NewLine +ex.ToString());
                }
            }
        }

        /// <summary>
        /// Chosen over the params overload when only a string is passed, and never formats.
        /// </summary>
        public static void Error(string str)
        {
            // Error is the highest level, so these messages are written at every LogLevel.
            if (Logger.Instance.LogLevel <= Level.Error)
            {
                Instance.platformImplementation?.Write(Level.Error, str);
            }
        }

        public static void Error(string str, params object[] args)
        {
            if (Logger.Instance.LogLevel <= Level.Error)
            {
                Instance.platformImplementation?.Write(Level.Error, (args != null && args.Length > 0) ? string.Format(str, args) : str);
            }
        }

        public static void ErrorEx(string str, Exception ex, params object[] args)
        {
            if (Logger.Instance.LogLevel <= Level.Error)
            {
                if (args != null && args.Length > 0)
                {
                    Instance.platformImplementation?.Write(Level.Error, string.Format(str, args) + System.Environment.NewLine +ex.ToString());
                }
                else
                {
                    Instance.platformImplementation?.Write(Level.Error, str + System.Environment.NewLine +ex.ToString());
                }
            }
        }

        public static void Warn(string str, params object[] args)
        {
            if (Logger.Instance.LogLevel <= Level.Warn)
            {
                Instance.platformImplementation?.Write(Level.Warn, (args != null && args.Length > 0) ? string.Format(str, args) : str);
            }
        }

        public static void WarnEx(string str, Exception ex, params object[] args)
        {
            if (Logger.Instance.LogLevel <= Level.Warn)
            {
                if (args != null && args.Length > 0)
                {
                    Instance.platformImplementation?.Write(Level.Warn, string.Format(str, args) + System.Environment.NewLine +ex.ToString());
                }
                else
                {
                    Instance.platformImplementation?.Write(Level.Warn, str + System.Environment.NewLine +ex.ToString());
                }
            }
        }

        public static void Info(string str, params object[] args)
        {
            if (Logger.Instance.LogLevel <= Level.Info)
            {
                Instance.platformImplementation?.Write(Level.Info, (args != null && args.Length > 0) ? string.Format(str, args) : str);
            }
        }

        /// <summary>
        /// rename is passed to the implementation unchanged.
        /// </summary>
        public static void Close(bool rename = false)
        {
            Instance.platformImplementation?.Close(rename);
        }
    }
}
