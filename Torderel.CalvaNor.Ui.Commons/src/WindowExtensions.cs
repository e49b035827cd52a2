using System.Windows;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.Ui.Commons;

/// <summary>
/// Brings shown windows in front of the others.
/// </summary>
public static class WindowExtensions
{
    /// <summary>
    /// Restores the window if minimized and activates it.
    /// </summary>
    /// <returns>false when Windows refused to make it the foreground window.</returns>
    public static bool BringToFront(this Window window, ILogger logger)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        // Activate returns the result of SetForegroundWindow, which Windows refuses to a process
        // that does not own the foreground.
        var activated = window.Activate();
        if (!activated)
        {
            logger.LogDebug("SetForegroundWindow refused for {title}", window.Title);
        }
        return activated;
    }

    /// <summary>
    /// Raises the window to the top of the z-order without activating it.
    /// </summary>
    public static void BringToFrontWithoutFocus(this Window window)
    {
        // Setting Topmost moves the window above all others without activation; resetting it
        // leaves the window on top of the normal windows.
        window.Topmost = true;
        window.Topmost = false;
    }
}
