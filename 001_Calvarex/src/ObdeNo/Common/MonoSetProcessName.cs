/*
 * Sets the current process name on Unix-like platforms through native libc calls: prctl with
 * option 15 first, then setproctitle with a "%s" format when libc has no prctl entry point. Names
 * are passed as NUL-terminated ASCII byte arrays.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Calvarex.ObdeNo.Common
{
    // http://stackoverflow.com/questions/2667723/changing-the-name-of-a-mono-application-process
    // see man prctl(2).
    public class MonoSetProcessName
    {


        [DllImport("libc")]
        private static extern int prctl(int option, byte[] arg2, System.IntPtr arg3, System.IntPtr arg4, System.IntPtr arg5);

        [DllImport("libc")]
        private static extern void setproctitle(byte[] fmt, byte[] str_arg);

        /// <summary>
        /// Does nothing on other platforms. A nonzero prctl result throws ApplicationException with
        /// the errno text, which is not caught here and reaches the caller; only a missing entry
        /// point leads to the fallback.
        /// </summary>
        public static void SetProcessName(string name)
        {
            if (!IsLinux())
            {
                return;
            }

            try
            {
                if (prctl(15 /* PR_SET_NAME */, Encoding.ASCII.GetBytes(name + "\0"),
                            System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero) != 0)
                {
                    throw new System.ApplicationException("Error setting process name: " +
                                        Mono.Unix.Native.Stdlib.GetLastError()); 
                }
            }
            catch (System.EntryPointNotFoundException)
            {
                setproctitle(Encoding.ASCII.GetBytes("%s\0"),
                                        Encoding.ASCII.GetBytes(name + "\0"));
            }
        }

        /// <summary>
        /// Returns true for both the Unix and MacOSX platform IDs.
        /// </summary>
        private static bool IsLinux()
        {
            if (System.Environment.OSVersion.Platform == System.PlatformID.Unix ||
                System.Environment.OSVersion.Platform == System.PlatformID.MacOSX)
            {
                return true;
            }
            return false;
        }
    }
}
