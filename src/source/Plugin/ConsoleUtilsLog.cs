/*
 * Binds one native logging entry point, which the callback handlers use to report exceptions they
 * catch.
 */
using System.Runtime.InteropServices;

namespace UnityPlugin
{

    internal class ConsoleUtilsLog {   
        
        [DllImport("ConsoleUtils", EntryPoint = "LogCallbackException")]
        public static extern void LogCallbackException( [MarshalAs(UnmanagedType.LPWStr)]string message);

    }
}
