using System;

namespace ConsoleUtils
{
    /// <summary>
    /// Raised when a system UI popup closes
    /// </summary>
    public delegate void OnConsoleUtilsPopupClosingCallback(UInt32 status, UInt32 result);
}
