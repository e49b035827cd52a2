namespace Torderel.CalvaNor.Foundation.System.Native.User32;

/// <summary>
/// Contains extended result information that is obtained by calling the ChangeWindowMessageFilterEx function.
/// </summary>
internal struct CHANGEFILTERSTRUCT
{
    /// <summary>
    /// The size, in bytes, of this structure.
    /// </summary>
    public uint size;

    /// <summary>
    /// Receives information about the change filter operation.
    /// </summary>
    public MessageFilterInfo messageFilterInfo;
}

/// <summary>
/// Specifies the action to be taken.
/// </summary>
internal enum ChangeWindowMessageFilterExAction : uint
{
    /// <summary>
    /// Resets the window message filter for hWnd to the default. Any message allowed globally or process-wide will get through, but any message not included in those two categories, and which comes from a lower privileged process, will be blocked.
    /// </summary>
    Reset = 0,

    /// <summary>
    /// Allows the message through the filter. This enables the message to be successfully sent to the window, regardless of the source of the message, even if it comes from a lower privileged process. ChangeWindowMessageFilterEx adds the message to the per-window message filter set. This message filter overrides both the process level filter and the system level filter, such that the message is guaranteed to arrive at the window.
    /// </summary>
    Allow = 1,

    /// <summary>
    /// Blocks the message from arriving, if the message had been previously allowed at the process or global level. ChangeWindowMessageFilterEx removes the message from the per-window message filter set. Removing a message from the per-window message filter only matters if the message was previously added to the filter with MSGFLT_ALLOW. Removing the message only affects the message filter for hWnd; it has no effect on other windows in the process.
    /// </summary>
    Deny = 2
}

/// <summary>
/// Specifies how the message is to be added to or removed from the filter.
/// </summary>
internal enum ChangeWindowMessageFilterFlag : uint
{
    /// <summary>
    /// Allows the message through the filter. This enables the message to be successfully sent to the window, regardless of the source of the message, even if it comes from a lower privileged process.
    /// </summary>
    Add = 1,

    /// <summary>
    /// Blocks the message from arriving. If the message had been previously allowed, the change filter API will remove the message from the process’s message set.
    /// </summary>
    Remove = 2,
}

/// <summary>
/// Contains information about the message filter.
/// </summary>
internal enum MessageFilterInfo : uint
{
    /// <summary>
    /// No extra information; set when extended information is not requested or nothing special
    /// happened.
    /// </summary>
    None = 0, // msgfltinfoNone

    /// <summary>
    /// The message was forbidden to be allowed by the window process's window message filter (via the use of ChangeWindowMessageFilterEx) because it was already allowed at the process or queue level.
    /// </summary>
    /// <remarks>
    /// In the case of Unicode ChangeWindowMessageFilter message, if msgfltinfoAlreadyAllowed is set, the function succeeded. Note that this value is only set in the CHANGEFILTERSTRUCT data structure if extended error information is requested.
    /// </remarks>
    AlreadyAllowed = 1, // msgfltinfoAlreadyAllowed

    /// <summary>
    /// The message was forbidden to be blocked by the window process's window message filter (via ChangeWindowMessageFilterEx) because it was already disallowed at the process level.
    /// </summary>
	/// <remarks>
	/// In the case of ChangeWindowMessageFilter, if msgfltinfoAlreadyDisallowed is set, the function failed, and the error code was ERROR_ACCESS_DENIED.
	/// </remarks>
    AlreadyDisAllowed = 2, // msgfltinfoAlreadyDisAllowed

    /// <summary>
    /// The message was allowed by ChangeWindowMessageFilterEx, where the associated window handle (hwnd) resulted in a higher mandatory level of the calling process of the ChangeWindowMessageFilterEx.
    /// </summary>
    /// <remarks>
    /// For ChangeWindowMessageFilterEx, if msgfltinfoAllowedHigher is set, the function succeeded, but the message is higher than the process level mandatory level, so the message will still be blocked.
    /// </remarks>
    AllowedHigher = 3, // msgfltinfoAllowedHigher
}
