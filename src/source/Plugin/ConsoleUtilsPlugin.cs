/*
 * Declares the native ConsoleUtils entry points and the callback shapes they call back through.
 * Each UI call takes a callback and a userData IntPtr, the op's GCHandle from GetHandle, which
 * native code hands back so GetMyObject can find the op. The bool return feeds Validate: false
 * frees that handle at once. The id calls return pointers that Utils.MarshalString reads as
 * UTF-16.
 */
using System;
using System.Runtime.InteropServices;
using ConsoleUtils;

namespace UnityPlugin
{
    /// <summary>
    /// The int maps onto XboxOneOnlineState, where 0 is Offline and 1 is Online.
    /// </summary>
    public delegate void OnOnlineStateChangedDelegate(int state);
    public delegate void OnBandwidthMeasurementRequestDelegate(float upBPS, float downBPS);
    /// <summary>
    /// ActionAsyncOp.GenericActionThunk has this shape, which its MonoPInvokeCallback attribute
    /// names.
    /// </summary>
    public delegate void GenericActionCallback(UInt32 result, UInt32 status, IntPtr userData);
    /// <summary>
    /// lresult is the pointer GetObjectAsyncOp&lt;T&gt;.Complete builds T from, and zero leaves
    /// Value null. For PeopleList it is a NULL-terminated array of UTF-16 strings.
    /// </summary>
    public delegate void ObjectResultCallback(UInt32 result, IntPtr lresult, IntPtr userData);

    /// <summary>
    /// The native ConsoleUtils library. Each UI call returns whether the console took the request;
    /// the id calls return a native UTF-16 string that the library keeps.
    /// </summary>
    internal class ConsoleUtilsPlugin {

        /// <summary>
        /// This feeds GetPODAsyncOp&lt;bool&gt;. In P/Invoke, Boolean marshals by default as a
        /// 4-byte Win32 BOOL.
        /// </summary>
        public delegate void SnapThunk(UInt32 result, Boolean lresult, IntPtr userData);

        /// <summary>
        /// The runtime resolves the name "ConsoleUtils" to the platform's library file. Any
        /// delegate passed below must stay referenced in managed code for as long as native code
        /// may call it.
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "InitializePlugin")]
        public static extern void InitializePlugin(int creationFlags);

        /// <summary>
        /// The int is cast to XboxOneOnlineState by callers, as the tests do.
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "GetConsoleOnlineState")]
        public static extern int GetConsoleOnlineState();

        /// <summary>
        /// The delegate is kept by native code past this call, so the managed side must keep a
        /// reference to it.
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "RegisterOnlineStateChangedCallback")]
        public static extern void RegisterOnlineStateChangedCallback(OnOnlineStateChangedDelegate callback);

        [DllImport("ConsoleUtils", EntryPoint = "RequestBandwidthMeasurement")]
        public static extern void RequestBandwidthMeasurement(OnBandwidthMeasurementRequestDelegate callback);

        /// <summary>
        /// A false return means the console refused the request, and no callback should be counted
        /// on then.
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "ShowEpg")]
        public static extern bool ShowEpg(Int32 userid, GenericActionCallback callback, IntPtr userData);

        [DllImport("ConsoleUtils", EntryPoint = "ShowMiniGuide")]
        public static extern bool ShowMiniGuide(Int32 userid, GenericActionCallback callback, IntPtr userData);

        [DllImport("ConsoleUtils", EntryPoint = "LaunchKinectSetupUIAsync")]
        public static extern bool LaunchKinectSetupUIAsync(UInt32 userid, GenericActionCallback callback, IntPtr userData);

        [DllImport("ConsoleUtils", EntryPoint = "LaunchPartyUIAsync")]
        public static extern bool LaunchPartyUIAsync(UInt32 userid, GenericActionCallback callback, IntPtr userData);

        /// <summary>
        /// Strings and arrays are marshalled only for the call. Native code must copy them to keep
        /// them, and recipientCount has to match the array's length.
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "ShowComposeMessageUIAsync")]
        public static extern bool ShowComposeMessageUIAsync(UInt32 userid, [MarshalAs(UnmanagedType.LPWStr)]string defaultMessageText,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]string[] recipientXuidList, int recipientCount, GenericActionCallback callback, IntPtr userData);

        /// <summary>
        /// The enum goes across as its int value (0, 1 or 2).
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "ShowMiniGuideWithCommandUIAsync")]
        public static extern bool ShowMiniGuideWithCommandUIAsync(Int32 userid, MiniguideCommand command, GenericActionCallback callback, IntPtr userData);

        /// <summary>
        /// The tests expect an empty targetXuid to be refused.
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "ShowProfileCardUIAsync")]
        public static extern bool ShowProfileCardUIAsync(Int32 userid, [MarshalAs(UnmanagedType.LPWStr)]string targetXuid, GenericActionCallback callback, IntPtr userData);

        [DllImport("ConsoleUtils", EntryPoint = "ShowSendInvitesUIAsync")]
        public static extern bool ShowSendInvitesUIAsync(Int32 userid, GenericActionCallback callback, IntPtr userData);

        [DllImport("ConsoleUtils", EntryPoint = "SnapDefaultBroadcastApp")]
        public static extern bool SnapDefaultBroadcastApp(Int32 userid, GenericActionCallback callback, IntPtr userData);

        /// <summary>
        /// The tests pass TitleIdInt() here.
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "LaunchAchievementsUIAsync")]
        public static extern bool LaunchAchievementsUIAsync(UInt32 userid, UInt32 titleId, GenericActionCallback callback, IntPtr userData);

        [DllImport("ConsoleUtils", EntryPoint = "LaunchRecentPlayersUIAsync")]
        public static extern bool LaunchRecentPlayersUIAsync(UInt32 userid, GenericActionCallback callback, IntPtr userData);

        /// <summary>
        /// Both counts must match their arrays. The tests expect a minimum above the maximum, such
        /// as 3 and 2, to be refused.
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "ShowPeoplePickerUIAsync")]
        public static extern bool ShowPeoplePickerUIAsync(UInt32 userid, [MarshalAs(UnmanagedType.LPWStr)]string promptText,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]string[] selectFromUserIdList, int selectFromCount,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]string[] preselectedUserIdList, int preselectedCount,
            UInt32 minimumSelectionCount, UInt32 maximumSelectionCount, ObjectResultCallback callback, IntPtr userData);

        [DllImport("ConsoleUtils", EntryPoint = "TrySnapOther")]
        public static extern bool TrySnapOther(UInt32 userid, [MarshalAs(UnmanagedType.LPWStr)]string uri, SnapThunk callback, IntPtr userData);

        [DllImport("ConsoleUtils", EntryPoint = "TrySnapSelf")]
        public static extern bool TrySnapSelf(SnapThunk callback, IntPtr userData);

        /// <summary>
        /// The returned string belongs to the library and is never freed here.
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "PrimaryServiceConfigId")]
        public static extern IntPtr PrimaryServiceConfigId();

        [DllImport("ConsoleUtils", EntryPoint = "SandboxId")]
        public static extern IntPtr SandboxId();

        /// <summary>
        /// The string is a decimal UInt32, which the tests parse with UInt32.Parse.
        /// </summary>
        [DllImport("ConsoleUtils", EntryPoint = "TitleId")]
        public static extern IntPtr TitleId();
    }
}
