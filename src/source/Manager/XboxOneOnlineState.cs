namespace ConsoleUtils
{
    /// <summary>
    /// The console's online state, as the native library reports it
    /// </summary>
    public enum XboxOneOnlineState {
        /// <summary>
        /// The int from native code is cast straight to this enum, so the numbers must match
        /// </summary>
        Offline = 0,
        Online = 1
    }
}
