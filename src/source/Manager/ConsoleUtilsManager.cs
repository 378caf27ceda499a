using UnityAOT;
using System;
using UnityPlugin;

namespace ConsoleUtils
{
    public class ConsoleUtilsManager {
        /// <summary>
        /// Null until Create runs. The bandwidth thunk writes into it, so a measurement that
        /// arrives before Create throws, and the exception is only logged.
        /// </summary>
        static BandwidthMeasurements BandwidthInfo;

        public delegate void OnlineStateChangedDelegate(XboxOneOnlineState state);
        static private OnlineStateChangedDelegate s_onOnlineStateChanged;

        public delegate void OnNewBandwidthDataAvailableDelegate(BandwidthMeasurements info);
        static private OnNewBandwidthDataAvailableDelegate s_onNewBandwidthDataAvailable;

        /// <summary>
        /// Delegates handed to native code are kept in static fields so the garbage collector
        /// cannot reclaim them while the plugin still holds their function pointers.
        /// </summary>
        private static OnOnlineStateChangedDelegate gOnOnlineStateChangedThunk;
        private static OnBandwidthMeasurementRequestDelegate gOnBandwidthMeasurementRequestThunk;

        // Popups Management
        static OnConsoleUtilsPopupClosingCallback s_onEpgClosing, s_onMiniGuideClosing, s_onSendInvitesClosing, s_onProfileCardClosing;

        /// <summary>
        /// These flags feed IsPopupVisible. Only the EPG, mini guide, send invites, people picker
        /// and profile card calls set them. The other launch methods never do, so their UI never
        /// counts as a popup.
        /// </summary>
        public static bool IsMiniGuideUp = false;
        public static bool IsEpgUp = false;
        public static bool IsSendInvitesUp = false;
        public static bool IsPeoplePickerUp = false;
        public static bool IsProfileCardUp = false;

        public static event OnlineStateChangedDelegate OnOnlineStateChanged { add { s_onOnlineStateChanged += value; } remove { s_onOnlineStateChanged -= value; } }
        public static event OnNewBandwidthDataAvailableDelegate OnNewBandwidthDataAvailable { add { s_onNewBandwidthDataAvailable += value; } remove { s_onNewBandwidthDataAvailable -= value; } }

        /// <summary>
        /// This runs before any static member is first used, so the online-state callback is
        /// registered with the plugin on first access to this class, even before Create.
        /// </summary>
        static ConsoleUtilsManager() {
            gOnOnlineStateChangedThunk = OnOnlineStateChangedThunk;
            ConsoleUtilsPlugin.RegisterOnlineStateChangedCallback(gOnOnlineStateChangedThunk);
            gOnBandwidthMeasurementRequestThunk = OnBandwidthMeasurementRequestThunk;
        }

        /// <summary>
        /// Must be called before RequestBandwidthInfoRefresh because it allocates the shared
        /// BandwidthInfo. Calling it again replaces that instance, and holders of the old one stop
        /// seeing updates.
        /// </summary>
        public static void Create(int creationFlags = 0) {
            ConsoleUtilsPlugin.InitializePlugin(creationFlags);
            BandwidthInfo = new BandwidthMeasurements();
        }

        public static XboxOneOnlineState GetOnlineState() {
            // The cast does not check the value; a number outside XboxOneOnlineState passes
            // through as an unnamed enum value.
            return (XboxOneOnlineState)ConsoleUtilsPlugin.GetConsoleOnlineState();
        }

        public static void RequestBandwidthInfoRefresh() {
            // Results arrive later in OnBandwidthMeasurementRequestThunk, not as a return value,
            // so subscribe to OnNewBandwidthDataAvailable to receive them.
            ConsoleUtilsPlugin.RequestBandwidthMeasurement(gOnBandwidthMeasurementRequestThunk);
        }

        /// <summary>
        /// Native callbacks must be static methods marked with this attribute for AOT compilation.
        /// Every thunk catches exceptions so none unwinds into native code.
        /// </summary>
        [MonoPInvokeCallback(typeof(OnOnlineStateChangedDelegate))]
        public static void OnOnlineStateChangedThunk(int id) {
            try {
                if (s_onOnlineStateChanged != null) {
                    s_onOnlineStateChanged((XboxOneOnlineState)id);
                }
            }
            catch (Exception e) {
                ConsoleUtilsLog.LogCallbackException(Utils.FormatException(e));
            }
        }

        [MonoPInvokeCallback(typeof(OnBandwidthMeasurementRequestDelegate))]
        public static void OnBandwidthMeasurementRequestThunk(float upBPS, float downBPS) {
            try {
                // Subscribers receive the same object every time, so a stored reference shows
                // later measurements rather than the one it arrived with.
                BandwidthInfo.uploadBPS = upBPS;
                BandwidthInfo.downloadBPS = downBPS;
                if (s_onNewBandwidthDataAvailable != null) {
                    s_onNewBandwidthDataAvailable(BandwidthInfo);
                }
            }
            catch (Exception e) {
                ConsoleUtilsLog.LogCallbackException(Utils.FormatException(e));
            }
        }
        
        public static event OnConsoleUtilsPopupClosingCallback OnEpgClosing {
            add {
                s_onEpgClosing += value;
            }
            remove {
                s_onEpgClosing -= value;
            }
        }

        public static event OnConsoleUtilsPopupClosingCallback OnMiniGuideClosing {
            add {
                s_onMiniGuideClosing += value;
            }
            remove {
                s_onMiniGuideClosing -= value;
            }
        }

        public static event OnConsoleUtilsPopupClosingCallback OnSendInvitesClosing {
            add {
                s_onSendInvitesClosing += value;
            }
            remove {
                s_onSendInvitesClosing -= value;
            }
        }

        public static event OnConsoleUtilsPopupClosingCallback OnProfileCardClosing {
            add {
                s_onProfileCardClosing += value;
            }
            remove {
                s_onProfileCardClosing -= value;
            }
        }

        //Are any of our UI popups up
        public static bool IsPopupVisible { get { return (IsMiniGuideUp || IsEpgUp || IsSendInvitesUp || IsPeoplePickerUp || IsProfileCardUp); } }

        /// <summary>
        /// Shows the Electronic Program Guide UI
        /// </summary>
        /// <param name="userid">User playing our game</param>
        /// <param name="callback">C# thunk invoked when the UI is closed</param>
        public static ActionAsyncOp ShowEpg(Int32 userid, ActionAsyncOp.ActionAsyncCallback callback = null) {

            // The op is built first so its handle can travel to the plugin as userData. The
            // closing thunk uses that handle to find and complete the op.
            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            op = op.Validate(ConsoleUtilsPlugin.ShowEpg(userid, OnEpgClosingThunk, op.GetHandle()));

            // The flag is set only when Validate yields an op; a null op leaves it false. A second
            // call while the EPG is up keeps it true until a closing thunk clears it.
            IsEpgUp = op != null;
            return op;
        }

        /// <summary>
        /// Shows the Mini Guide UI
        /// </summary>        
        /// <param name="userid">User playing our game</param>
        /// <param name="callback">C# thunk invoked when the UI is closed</param>
        public static ActionAsyncOp ShowMiniGuide(Int32 userid, ActionAsyncOp.ActionAsyncCallback callback = null) {

            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            op = op.Validate(ConsoleUtilsPlugin.ShowMiniGuide(userid, OnMiniGuideClosingThunk, op.GetHandle()));

            IsMiniGuideUp = op != null;
            return op;
        }

        /// <summary>
        /// Launch Kinect Setup UI
        /// Note: On Xbox One, for privacy reasons, while system UI is open, the game must relinquish control of all Kinect that are in the paused state. 
        /// This Kinect is re-acquired when the game calls XGameChatResume.It is the responsibility of the game to resume Kinect input correctly after this UI is exited (by checking the result of the current console user), and to handle interrupts based on console user changes.
        /// </summary>
        public static ActionAsyncOp LaunchKinectSetupUIAsync(Int32 userid, ActionAsyncOp.ActionAsyncCallback callback = null) {
            
            // userid is reinterpreted as UInt32 without a range check, so -1 becomes 4294967295.
            // This method has no closing event and sets no popup flag.
            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            //Action thunk is basically an empty thunk that completes the asyncop
            op = op.Validate(ConsoleUtilsPlugin.LaunchKinectSetupUIAsync((UInt32)userid, ActionAsyncOp.GenericActionThunk, op.GetHandle()));

            return op;
        }

        /// <summary>
        /// Launch Party UI
        /// Initiates a party with a "goal" by activating the lobby UI component on the Xbox
        /// </summary>
        public static ActionAsyncOp LaunchPartyUIAsync(Int32 userid, ActionAsyncOp.ActionAsyncCallback callback = null) {

            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            op = op.Validate(ConsoleUtilsPlugin.LaunchPartyUIAsync((UInt32)userid, ActionAsyncOp.GenericActionThunk, op.GetHandle()));

            return op;
        }

        /// <summary>
        /// Show Compose Message UI
        /// Compose and activate a message to one or more Xbox users
        /// </summary>
        public static ActionAsyncOp ShowComposeMessageUIAsync(Int32 userid, string defaultMessageText, string[] recipientXuidList, ActionAsyncOp.ActionAsyncCallback callback = null) {

            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            // recipientXuidList must not be null, because its Length is read before the plugin
            // call. The count passed to the plugin is the array length.
            op = op.Validate(ConsoleUtilsPlugin.ShowComposeMessageUIAsync((UInt32)userid, defaultMessageText, recipientXuidList, recipientXuidList.Length, ActionAsyncOp.GenericActionThunk, op.GetHandle()));

            return op;
        }

        /// <summary>
        /// Show MiniGuide With Command
        /// </summary>
        public static ActionAsyncOp ShowMiniGuideWithCommandUIAsync(Int32 userid, MiniguideCommand command, ActionAsyncOp.ActionAsyncCallback callback = null) {
            
            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            // This uses the generic thunk, so it neither sets IsMiniGuideUp nor raises
            // OnMiniGuideClosing, unlike ShowMiniGuide.
            op = op.Validate(ConsoleUtilsPlugin.ShowMiniGuideWithCommandUIAsync(userid, command, ActionAsyncOp.GenericActionThunk, op.GetHandle()));

            return op;
        }

        /// <summary>
        /// Show Profile Card UI
        /// Xbox card with detailed account information about other user, including achievement points, Gamerscore, and personalized greeting.
        /// </summary>
        public static ActionAsyncOp ShowProfileCardUIAsync(Int32 userid, string targetXuid, ActionAsyncOp.ActionAsyncCallback callback = null) {
            
            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            op = op.Validate(ConsoleUtilsPlugin.ShowProfileCardUIAsync(userid, targetXuid, OnProfileCardClosingThunk, op.GetHandle()));

            IsProfileCardUp = op != null;
            return op;
        }

        /// <summary>
        /// Show SendInvites UI
        /// </summary>
        public static ActionAsyncOp ShowSendInvitesUIAsync(Int32 userid, ActionAsyncOp.ActionAsyncCallback callback = null) {
            
            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            op = op.Validate(ConsoleUtilsPlugin.ShowSendInvitesUIAsync(userid, OnSendInvitesClosingThunk, op.GetHandle()));

            IsSendInvitesUp = op != null;
            return op;
        }

        /// <summary>
        /// Snap the default broadcast app to the current game.
        /// </summary>
        public static ActionAsyncOp SnapDefaultBroadcastApp(Int32 userid, ActionAsyncOp.ActionAsyncCallback callback = null) {
            
            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            op = op.Validate(ConsoleUtilsPlugin.SnapDefaultBroadcastApp(userid, ActionAsyncOp.GenericActionThunk, op.GetHandle()));

            return op;
        }

        /// <summary>
        /// Launch Achievements UI
        /// </summary>
        public static ActionAsyncOp LaunchAchievementsUIAsync(Int32 userid, UInt32 titleId, ActionAsyncOp.ActionAsyncCallback callback = null) {
            
            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            op = op.Validate(ConsoleUtilsPlugin.LaunchAchievementsUIAsync((uint)userid, titleId, ActionAsyncOp.GenericActionThunk, op.GetHandle()));

            return op;
        }

        /// <summary>
        /// Launch RecentPlayers UI
        /// </summary>
        public static ActionAsyncOp LaunchRecentPlayersUIAsync(Int32 userid, ActionAsyncOp.ActionAsyncCallback callback = null) {
            
            ActionAsyncOp op = new ActionAsyncOp(callback, ConsoleUtilsLog.LogCallbackException);

            op = op.Validate(ConsoleUtilsPlugin.LaunchRecentPlayersUIAsync((uint)userid, ActionAsyncOp.GenericActionThunk, op.GetHandle()));

            return op;
        }

        /// <summary>
        /// ShowPeoplePickerUIAsync
        /// Select pople from the local xbox list to be passed back to our game.  Think of it as a 'choose your friends' popup that we can display
        /// for custom multiplayer session creation as one example.
        /// </summary>
        public static GetObjectAsyncOp<PeopleList> ShowPeoplePickerUIAsync(Int32 userId, string promptText, string[] selectFromUserIdList, string[] preselectedUserIdList, UInt32 minimumSelectionCount, UInt32 maximumSelectionCount, GetObjectAsyncOp<PeopleList>.GetObjectAsyncCallback callback = null)
        {
            GetObjectAsyncOp<PeopleList> op = new GetObjectAsyncOp<PeopleList>(callback);

            // Both id arrays must be non-null because their Lengths are read here; pass empty
            // arrays instead of null.
            op = op.Validate(ConsoleUtilsPlugin.ShowPeoplePickerUIAsync((UInt32)userId, promptText, selectFromUserIdList, selectFromUserIdList.Length,
                preselectedUserIdList, preselectedUserIdList.Length, minimumSelectionCount, maximumSelectionCount, ShowPeoplePickerUIThunk, op.GetHandle()));

            IsPeoplePickerUp = (op != null);
            return op;
        }

        /// <summary>
        /// Snap otherwise installed app on the same console with games bar.
        /// </summary>
        public static GetPODAsyncOp<bool> TrySnapOther(Int32 userId, Uri uri, GetPODAsyncOp<bool>.GetPODAsyncCallback callback = null) {

            GetPODAsyncOp<bool> op = new GetPODAsyncOp<bool>(callback);

            // uri must be non-null and absolute, since AbsoluteUri throws
            // InvalidOperationException for a relative Uri.
            return op.Validate(ConsoleUtilsPlugin.TrySnapOther((UInt32)userId, uri.AbsoluteUri, TrySnapThunk, op.GetHandle()));
        }

        /// <summary>
        /// Snap your own game side by side.  Is a bit hacky, ideally we'd like to see them snapp like split.
        /// </summary>
        public static GetPODAsyncOp<bool> TrySnapSelf(GetPODAsyncOp<bool>.GetPODAsyncCallback callback = null) {
            GetPODAsyncOp<bool> op = new GetPODAsyncOp<bool>(callback);
            
            // This shares TrySnapThunk with TrySnapOther; only userData tells the two ops apart.
            return op.Validate(ConsoleUtilsPlugin.TrySnapSelf(TrySnapThunk, op.GetHandle()));
        }

        //Our caching version that will convert and cache the string on first use and return it quickly
        static string m_scid;
        static string m_titleid;
        static string m_titleidhex = null;
        /// <summary>
        /// Zero means not yet computed, so a title id that converts to 0 is re-read on every call.
        /// </summary>
        static UInt32 m_titleidint = 0;
        private static UnityPlugin.Utils.GetStringDelegate m_PrimaryServiceConfigId;
        private static UnityPlugin.Utils.GetStringDelegate m_SandboxId;
        private static UnityPlugin.Utils.GetStringDelegate m_TitleId;

        /// <summary>
        /// Gets the primary service config id.
        /// </summary>
        /// <returns>The primary service config identifier.</returns>
        public static string PrimaryServiceConfigId() {
            // The value is cached in m_scid through the caching helper, unlike SandboxId, which
            // marshals on every call.
            return Utils.MarshalCachedString(ref m_scid, () => {
                    return ConsoleUtilsPlugin.PrimaryServiceConfigId();
                }
            );
        }

        /// <summary>
        /// Gets the (non cached) sandbox ID associated with the title.
        /// </summary>
        /// <returns>The sandbox identifier.</returns>
        public static string SandboxId() {
            // Not cached: each call crosses into the plugin and marshals a fresh string.
            return Utils.MarshalString(() => {
                return ConsoleUtilsPlugin.SandboxId();
            }
            );
        }

        /// <summary>
        /// Get Title Id 
        /// 
        /// Convenience wrapper that Marshals and caches the string for faster access
        /// (it turns out the string marshaling has some performance cost if not done on background threads)
        /// </summary>
        public static string TitleId() {
            return Utils.MarshalCachedString(ref m_titleid, ()=>
            {  
                return ConsoleUtilsPlugin.TitleId();
            }
            );    
        }

        /// <summary>
        /// Get Title ID
        /// </summary>
        public static string TitleIdHex() {
            //If we've setup our cached value already, return that
            if (m_titleidhex != null) {
                return m_titleidhex;
            }

            //Get the hex title id
            m_titleidhex = TitleIdInt().ToString("X8");
            // X8 gives eight uppercase hex digits, zero-padded; title id 12345 becomes "00003039".
            return m_titleidhex;
        }

        /// <summary>
        /// Get Title ID as an int
        /// </summary>
        public static UInt32 TitleIdInt() {
            if (m_titleidint == 0) {

                // Convert.ToUInt32 parses TitleId() as decimal. A non-numeric string throws
                // FormatException, and a value above 4294967295 throws OverflowException. A null
                // string yields 0, which leaves the cache unset.
                m_titleidint = Convert.ToUInt32(TitleId());
            }
            return m_titleidint;
        }
        

        /// <summary>
        /// OnEpgClosingThunk
        /// </summary>
        [MonoPInvokeCallback(typeof(GenericActionCallback))]
        public static void OnEpgClosingThunk(UInt32 result, UInt32 status, IntPtr userData) {

            try {
                //Clear our global up state
                IsEpgUp = false;

                // Event handlers receive (status, result), while Complete below receives (result,
                // status).
                if (s_onEpgClosing != null) {
                    s_onEpgClosing(status, result);
                }

                // userData is the handle from op.GetHandle(), and a null lookup means there is no
                // op to complete. The handle is freed only after Complete, once per callback.
                ActionAsyncOp op = ActionAsyncOp.GetMyObject(userData);
                if (op != null) {

                    //We have an AsyncOp working on this action so complete it
                    op.Complete(result, status);
                    op.FreeHandle();
                }
            }
            catch (Exception e) {
                ConsoleUtilsLog.LogCallbackException(Utils.FormatException(e));
            }
        }

        /// <summary>
        /// OnMiniGuideClosingThunk
        /// </summary>
        [MonoPInvokeCallback(typeof(GenericActionCallback))]
        public static void OnMiniGuideClosingThunk(UInt32 result, UInt32 status, IntPtr userData) {

            try {

                //Clear our global up state
                IsMiniGuideUp = false;
                if (s_onMiniGuideClosing != null) {
                    s_onMiniGuideClosing(status, result);
                }

                ActionAsyncOp op = ActionAsyncOp.GetMyObject(userData);
                if (op != null) {

                    //We have an AsyncOp working on this action so complete it
                    op.Complete(result, status);
                    op.FreeHandle();
                }
            }
            catch (Exception e) {
                ConsoleUtilsLog.LogCallbackException(Utils.FormatException(e));
            }
        }

        /// <summary>
        /// OnProfileCardClosingThunk
        /// </summary>
        [MonoPInvokeCallback(typeof(GenericActionCallback))]
        public static void OnProfileCardClosingThunk(UInt32 result, UInt32 status, IntPtr userData) {

            //Clear our global up state
            IsProfileCardUp = false;

            // The flag is cleared before the try, so it resets even if a handler throws.
            try {
                if (s_onProfileCardClosing != null) {
                    s_onProfileCardClosing(status, result);
                }

                ActionAsyncOp op = ActionAsyncOp.GetMyObject(userData);
                if (op != null) {

                    //We have an AsyncOp working on this action so complete it
                    op.Complete(result, status);
                    op.FreeHandle();
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// OnSendInvitesClosingThunk
        /// </summary>
        [MonoPInvokeCallback(typeof(GenericActionCallback))]
        public static void OnSendInvitesClosingThunk(UInt32 result, UInt32 status, IntPtr userData) {

            //Clear our global up state
            IsSendInvitesUp = false;

            try {
                if (s_onSendInvitesClosing != null) {
                    s_onSendInvitesClosing(status, result);
                }

                ActionAsyncOp op = ActionAsyncOp.GetMyObject(userData);
                if (op != null) {

                    //We have an AsyncOp working on this action so complete it
                    op.Complete(result, status);
                    op.FreeHandle();
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// ShowPeoplePickerUIThunk
        /// </summary>
        [MonoPInvokeCallback(typeof(ObjectResultCallback))]
        public static void ShowPeoplePickerUIThunk(UInt32 result, IntPtr lresult, IntPtr userData) {
            
            try {
                // The flag is cleared before Complete, so code run during completion already sees
                // the picker as closed.
                IsPeoplePickerUp = false;

                GetObjectAsyncOp<PeopleList> op = GetObjectAsyncOp<PeopleList>.GetMyObject(userData);
                if (op != null) {

                    //We have an AsyncOp working on this action so complete it
                    op.Complete(result, lresult);

                    //Free the AsyncOp
                    op.FreeHandle();
                }
            }
            catch (Exception e) {
                ConsoleUtilsLog.LogCallbackException(Utils.FormatException(e));
            }
        }

        /// <summary>
        /// TrySnapThunk
        /// </summary>
        [MonoPInvokeCallback(typeof(ConsoleUtilsPlugin.SnapThunk))]
        public static void TrySnapThunk(UInt32 result, Boolean lresult, IntPtr userData) {
            
            try {
                GetPODAsyncOp<bool> op = GetPODAsyncOp<bool>.GetMyObject(userData);
                if (op != null) {

                    //We have an AsyncOp working on this action so complete it
                    op.Complete(result, lresult);

                    //Free the AsyncOp
                    op.FreeHandle();
                }
            }
            catch (Exception e) {
                ConsoleUtilsLog.LogCallbackException(Utils.FormatException(e));
            }
        }
    } //End ConsoleUtilsManager class
}
