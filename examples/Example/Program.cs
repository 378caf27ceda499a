/*
 * Starts the plug-in, prints the title identity and online state, then runs four requests one
 * after another. Each handler or callback prints its answer and sets one shared AutoResetEvent,
 * and the main thread waits on that event before going on. The handler is subscribed before each
 * request, so it is already in place when the answer comes.
 */
using System;
using System.Threading;
using ConsoleUtils;
using UnityAOT;

// A game's part: start the plug-in, read the title and the console, show some system UI and wait for the answers.
const Int32 user = 1;
// Auto-reset lets one event serve every step: each Set releases one WaitOne and then closes again.
var answered = new AutoResetEvent(false);

ConsoleUtilsManager.Create();
Console.WriteLine($"TitleId: {ConsoleUtilsManager.TitleId()} (hex {ConsoleUtilsManager.TitleIdHex()})");
Console.WriteLine($"PrimaryServiceConfigId: {ConsoleUtilsManager.PrimaryServiceConfigId()}");
Console.WriteLine($"SandboxId: {ConsoleUtilsManager.SandboxId()}");
Console.WriteLine($"Online state: {ConsoleUtilsManager.GetOnlineState()}");

ConsoleUtilsManager.OnNewBandwidthDataAvailable += info => {
    Console.WriteLine($"Bandwidth: up {info.uploadBPS} bps, down {info.downloadBPS} bps");
    answered.Set();
};
ConsoleUtilsManager.RequestBandwidthInfoRefresh();
// WaitOne has no timeout, so the program blocks here for good if no answer ever comes.
answered.WaitOne();

ConsoleUtilsManager.OnEpgClosing += (status, result) => {
    Console.WriteLine($"Program guide closed: status {status}, result {result}");
    answered.Set();
};
ConsoleUtilsManager.ShowEpg(user);
// This is read right after ShowEpg and before the guide closes.
Console.WriteLine($"Program guide up: {ConsoleUtilsManager.IsEpgUp}");
answered.WaitOne();

string[] friends = { "2535405290000001", "2535405290000002", "2535405290000003" };
// The user picks from three XUIDs, the second is preselected, and between 1 and 2 picks are
// allowed. A null Value means no answer list came back, which GetObjectAsyncOp leaves as null.
ConsoleUtilsManager.ShowPeoplePickerUIAsync(user, "Pick a teammate", friends, new[] { "2535405290000002" }, 1, 2, op => {
    Console.WriteLine(op.Value == null ? "People picker cancelled" : $"People picked: {string.Join(", ", op.Value.Xuids)}");
    answered.Set();
});
answered.WaitOne();

ConsoleUtilsManager.TrySnapSelf(op => {
    Console.WriteLine($"Snapped self: {op.Value}");
    answered.Set();
});
answered.WaitOne();
