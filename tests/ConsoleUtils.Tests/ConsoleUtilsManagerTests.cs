/*
 * Drives ConsoleUtilsManager through its public calls against the native library, with expected
 * figures read from environment variables. Each async test turns a callback or event into a
 * TaskCompletionSource and waits at most ten seconds for it. Handlers added with += on the static
 * events are never removed, so they pile up across tests. TrySetResult returns false instead of
 * throwing when a leftover handler fires again.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityAOT;
using Xunit;

namespace ConsoleUtils.Tests
{
    /// <summary>
    /// Goes through ConsoleUtilsManager as a game does, against the console stand-in in stubs/ and the settings in ConsoleUtils.runsettings
    /// </summary>
    public class ConsoleUtilsManagerTests {
        /// <summary>
        /// The constant 1 converts implicitly to the UInt32 user parameters too.
        /// </summary>
        const Int32 User = 1;
        /// <summary>
        /// Success is the expected op.Result and Completed the expected op.Status.
        /// </summary>
        const UInt32 Success = 0, Completed = 1;
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [DllImport("ConsoleUtils")]
        static extern void SetConsoleOnlineState(int state);

        /// <summary>
        /// This returns null when a variable is unset, and parsing null then throws.
        /// </summary>
        static string Setting(string name) {
            return Environment.GetEnvironmentVariable(name);
        }

        /// <summary>
        /// Task.Wait returns false on timeout and fails the assertion. A faulted task throws from
        /// Wait instead.
        /// </summary>
        static T Wait<T>(TaskCompletionSource<T> done) {
            Assert.True(done.Task.Wait(Timeout), "the stand-in did not answer");
            return done.Task.Result;
        }

        [Fact]
        public void BandwidthRefreshBringsTheConsoleFigures() {
            var done = new TaskCompletionSource<BandwidthMeasurements>();
            // The handler is subscribed before Create and the refresh, so an early answer is not
            // lost.
            ConsoleUtilsManager.OnNewBandwidthDataAvailable += info => done.TrySetResult(info);
            ConsoleUtilsManager.Create();

            ConsoleUtilsManager.RequestBandwidthInfoRefresh();

            BandwidthMeasurements measured = Wait(done);
            // The floats are compared exactly, so the native figures must match the parsed setting
            // bit for bit.
            Assert.Equal(float.Parse(Setting("CONSOLEUTILS_UPLOAD_BPS")), measured.uploadBPS);
            Assert.Equal(float.Parse(Setting("CONSOLEUTILS_DOWNLOAD_BPS")), measured.downloadBPS);
        }

        [Fact]
        public void OnlineStateFollowsTheConsole() {
            var changed = new TaskCompletionSource<XboxOneOnlineState>();
            ConsoleUtilsManager.OnOnlineStateChanged += state => changed.TrySetResult(state);
            ConsoleUtilsManager.Create();
            Assert.Equal((XboxOneOnlineState)int.Parse(Setting("CONSOLEUTILS_ONLINE_STATE")), ConsoleUtilsManager.GetOnlineState());

            // This pushes Offline into the library. Both the event and GetOnlineState must then
            // report it.
            SetConsoleOnlineState((int)XboxOneOnlineState.Offline);

            Assert.Equal(XboxOneOnlineState.Offline, Wait(changed));
            Assert.Equal(XboxOneOnlineState.Offline, ConsoleUtilsManager.GetOnlineState());
        }

        [Theory]
        [InlineData("Epg")]
        [InlineData("MiniGuide")]
        [InlineData("ProfileCard")]
        [InlineData("SendInvites")]
        public void PopupIsUpUntilTheConsoleClosesIt(string popup) {
            var closing = new TaskCompletionSource<Tuple<UInt32, UInt32>>();
            var completed = new TaskCompletionSource<ActionAsyncOp>();
            OnConsoleUtilsPopupClosingCallback onClosing = (status, result) => closing.TrySetResult(Tuple.Create(status, result));
            ActionAsyncOp.ActionAsyncCallback callback = done => completed.TrySetResult(done);
            ActionAsyncOp op;
            Func<bool> isUp;
            // Each case picks the closing event, the show call and the matching Up flag. The
            // default case is SendInvites.
            switch (popup) {
                case "Epg":
                    ConsoleUtilsManager.OnEpgClosing += onClosing;
                    op = ConsoleUtilsManager.ShowEpg(User, callback);
                    isUp = () => ConsoleUtilsManager.IsEpgUp;
                    break;
                case "MiniGuide":
                    ConsoleUtilsManager.OnMiniGuideClosing += onClosing;
                    op = ConsoleUtilsManager.ShowMiniGuide(User, callback);
                    isUp = () => ConsoleUtilsManager.IsMiniGuideUp;
                    break;
                case "ProfileCard":
                    ConsoleUtilsManager.OnProfileCardClosing += onClosing;
                    op = ConsoleUtilsManager.ShowProfileCardUIAsync(User, "2535405290000001", callback);
                    isUp = () => ConsoleUtilsManager.IsProfileCardUp;
                    break;
                default:
                    ConsoleUtilsManager.OnSendInvitesClosing += onClosing;
                    op = ConsoleUtilsManager.ShowSendInvitesUIAsync(User, callback);
                    isUp = () => ConsoleUtilsManager.IsSendInvitesUp;
                    break;
            }
            Assert.True(isUp());
            Assert.True(ConsoleUtilsManager.IsPopupVisible);

            // Assert.Same checks the callback got the very op the show call returned.
            Assert.Same(op, Wait(completed));
            // The closing event passes (status, result), hence Completed first; Tuple equality
            // compares component by component.
            Assert.Equal(Tuple.Create(Completed, Success), Wait(closing));
            Assert.True(op.IsComplete);
            Assert.Equal(Success, op.Result);
            Assert.Equal(Completed, op.Status);
            Assert.False(isUp());
        }

        [Theory]
        [InlineData("KinectSetup")]
        [InlineData("Party")]
        [InlineData("ComposeMessage")]
        [InlineData("MiniGuideWithCommand")]
        [InlineData("SnapDefaultBroadcastApp")]
        [InlineData("Achievements")]
        [InlineData("RecentPlayers")]
        public void ActionCompletesWithTheConsoleResult(string action) {
            var completed = new TaskCompletionSource<ActionAsyncOp>();
            ActionAsyncOp.ActionAsyncCallback callback = done => completed.TrySetResult(done);
            ActionAsyncOp op;
            // The default case is RecentPlayers.
            switch (action) {
                case "KinectSetup": op = ConsoleUtilsManager.LaunchKinectSetupUIAsync(User, callback); break;
                case "Party": op = ConsoleUtilsManager.LaunchPartyUIAsync(User, callback); break;
                case "ComposeMessage": op = ConsoleUtilsManager.ShowComposeMessageUIAsync(User, "Join me", new[] { "2535405290000001" }, callback); break;
                case "MiniGuideWithCommand": op = ConsoleUtilsManager.ShowMiniGuideWithCommandUIAsync(User, MiniguideCommand.Party, callback); break;
                case "SnapDefaultBroadcastApp": op = ConsoleUtilsManager.SnapDefaultBroadcastApp(User, callback); break;
                case "Achievements": op = ConsoleUtilsManager.LaunchAchievementsUIAsync(User, ConsoleUtilsManager.TitleIdInt(), callback); break;
                default: op = ConsoleUtilsManager.LaunchRecentPlayersUIAsync(User, callback); break;
            }

            Assert.Same(op, Wait(completed));
            Assert.True(op.IsComplete);
            Assert.Equal(Success, op.Result);
            Assert.Equal(Completed, op.Status);
        }

        [Fact]
        public void PeoplePickerHandsBackThePicks() {
            var completed = new TaskCompletionSource<GetObjectAsyncOp<PeopleList>>();
            // Picks come from four XUIDs, with "33" and "99" preselected ("99" is not in that
            // list), and 2 to 3 picks allowed.
            var op = ConsoleUtilsManager.ShowPeoplePickerUIAsync(User, "Pick your team", new[] { "11", "22", "33", "44" }, new[] { "33", "99" }, 2, 3,
                done => completed.TrySetResult(done));
            Assert.True(ConsoleUtilsManager.IsPeoplePickerUp);

            Assert.Same(op, Wait(completed));
            Assert.Equal(Success, op.Result);
            // Assert.Equal compares in order, so PeopleList must keep the native order: "33" and
            // then "11".
            Assert.Equal(new[] { "33", "11" }, op.Value.Xuids);
            Assert.False(ConsoleUtilsManager.IsPeoplePickerUp);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SnapAnswersThatItSnapped(bool self) {
            var completed = new TaskCompletionSource<GetPODAsyncOp<bool>>();
            GetPODAsyncOp<bool>.GetPODAsyncCallback callback = done => completed.TrySetResult(done);
            GetPODAsyncOp<bool> op = self ? ConsoleUtilsManager.TrySnapSelf(callback)
                : ConsoleUtilsManager.TrySnapOther(User, new Uri("ms-xbl-recent://"), callback);

            Assert.Same(op, Wait(completed));
            Assert.Equal(Success, op.Result);
            Assert.True(op.Value);
        }

        [Fact]
        public void TitleIdentityComesFromTheConsole() {
            string titleId = Setting("CONSOLEUTILS_TITLE_ID");

            Assert.Equal(titleId, ConsoleUtilsManager.TitleId());
            Assert.Equal(UInt32.Parse(titleId), ConsoleUtilsManager.TitleIdInt());
            // A UInt32 needs at most 8 hex digits, so the length check requires zero padding. The
            // next line parses it back in base 16.
            Assert.Equal(8, ConsoleUtilsManager.TitleIdHex().Length);
            Assert.Equal(UInt32.Parse(titleId), Convert.ToUInt32(ConsoleUtilsManager.TitleIdHex(), 16));
            Assert.Equal(Setting("CONSOLEUTILS_SCID"), ConsoleUtilsManager.PrimaryServiceConfigId());
            Assert.Equal(Setting("CONSOLEUTILS_SANDBOX_ID"), ConsoleUtilsManager.SandboxId());
        }

        [Theory]
        [InlineData("ProfileCard")]
        [InlineData("PeoplePicker")]
        public void RefusedRequestGivesNoOpAndNoPopup(string popup) {
            if (popup == "ProfileCard") {
                // A refused request gives a null op, because Validate(false) frees the handle, and
                // no popup flag is set.
                Assert.Null(ConsoleUtilsManager.ShowProfileCardUIAsync(User, ""));
                Assert.False(ConsoleUtilsManager.IsProfileCardUp);
            }
            else {
                // The minimum 3 is above the maximum 2, which the tests expect the console to
                // refuse.
                Assert.Null(ConsoleUtilsManager.ShowPeoplePickerUIAsync(User, "Pick", new[] { "11", "22", "33" }, new string[0], 3, 2));
                Assert.False(ConsoleUtilsManager.IsPeoplePickerUp);
            }
        }

        [Fact]
        public void ThrowingCallbackStillFinishesTheOp() {
            // ActionAsyncOp.Complete runs Finish before the callback and sends the callback's
            // exception to the logger, so IsComplete still turns true.
            ActionAsyncOp op = ConsoleUtilsManager.ShowEpg(User, done => { throw new InvalidOperationException("game bug"); });

            // Nothing signals here because the callback throws, so the test polls IsComplete
            // instead.
            Assert.True(SpinWait.SpinUntil(() => op.IsComplete, Timeout));
            Assert.False(ConsoleUtilsManager.IsEpgUp);
        }
    }
}
