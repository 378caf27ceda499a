using System;
using System.Runtime.InteropServices;

namespace UnityPlugin
{
    public static class Utils {
        public delegate IntPtr GetStringDelegate();

        /// <summary>
        /// Formats an exception thrown in a callback for the native log
        /// </summary>
        public static string FormatException(Exception e) {
            return e.ToString();
        }

        /// <summary>
        /// Reads the native UTF-16 string that getter returns
        /// </summary>
        public static string MarshalString(GetStringDelegate getter) {
            // PtrToStringUni gives null for IntPtr.Zero
            return Marshal.PtrToStringUni(getter());
        }

        /// <summary>
        /// Marshals the string once into cache, then hands back the cached string
        /// </summary>
        public static string MarshalCachedString(ref string cache, GetStringDelegate getter) {
            // A null answer leaves the cache null, so getter runs again on the next call
            if (cache == null) {
                cache = MarshalString(getter);
            }
            return cache;
        }
    }
}
