using System;
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Foundation.System.Native.User32;

/// <summary>
/// UIPI message filter functions, letting lower-privileged processes send chosen messages to this
/// process or window.
/// </summary>
internal static class User32Dll
{
    private const string DllName = "user32.dll";

    /// <summary>
    /// Adds or removes a message from the User Interface Privilege Isolation (UIPI) message filter.
    /// </summary>
    /// <param name="msg">The message to add to or remove from the filter.</param>
    /// <param name="dwFlag">The filter action.</param>
    /// <returns>true for success, otherwise false.</returns>
    [DllImport(DllName, EntryPoint = "ChangeWindowMessageFilter", BestFitMapping = false, CharSet = CharSet.Unicode, SetLastError = true, ThrowOnUnmappableChar = true)]
    public static extern bool ChangeWindowMessageFilter(uint msg, ChangeWindowMessageFilterFlag dwFlag);

    /// <summary>
    /// Modifies the User Interface Privilege Isolation (UIPI) message filter for a specified window.
    /// </summary>
    /// <param name="hWnd">A handle to the window whose UIPI message filter is to be modified.</param>
    /// <param name="msg">The message that the message filter allows through or blocks.</param>
    /// <param name="action">The action to be taken.</param>
    /// <param name="changeFilterStruct">A pointer to a CHANGEFILTERSTRUCT structure.</param>
    [DllImport(DllName, EntryPoint = "ChangeWindowMessageFilterEx", BestFitMapping = false, CharSet = CharSet.Unicode, SetLastError = true, ThrowOnUnmappableChar = true)]
    public static extern bool ChangeWindowMessageFilterEx(nint hWnd, uint msg, ChangeWindowMessageFilterExAction action, ref CHANGEFILTERSTRUCT changeFilterStruct);
}
