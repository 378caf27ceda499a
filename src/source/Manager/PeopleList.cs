using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ConsoleUtils
{
    /// <summary>
    /// The XUIDs the user picked in the people picker
    /// </summary>
    public class PeopleList {
        public List<string> Xuids = new List<string>();

        /// <summary>
        /// Reads a native NULL-terminated array of UTF-16 XUID strings
        /// </summary>
        public PeopleList(IntPtr nativeList) {
            IntPtr xuid;
            // Slots are pointer-sized: with 3 picks on 64-bit the reads are at offsets 0, 8 and
            // 16, and the NULL at 24 ends the loop
            for (int i = 0; (xuid = Marshal.ReadIntPtr(nativeList, i * IntPtr.Size)) != IntPtr.Zero; i++) {
                Xuids.Add(Marshal.PtrToStringUni(xuid));
            }
        }
    }
}
