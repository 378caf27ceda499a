namespace ConsoleUtils
{
    /// <summary>
    /// What the mini guide opens on
    /// </summary>
    public enum MiniguideCommand {
        /// <summary>
        /// Passed to native code as an int, so these numbers must match the native library's
        /// </summary>
        Default = 0,
        Friends = 1,
        Party = 2
    }
}
