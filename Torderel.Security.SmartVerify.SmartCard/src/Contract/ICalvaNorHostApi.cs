using System;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    /// <summary>
    /// Interface for interacting with the CalvaNor host.
    /// </summary>
    public interface ICalvaNorHostApi
    {
        /// <summary>
        /// Event triggered when the state of the smart card changes.
        /// </summary>
        event EventHandler<SmartCardState> SmartCardStateChanged;

        /// <summary>
        /// Event triggered when the keyboard mode changes.
        /// </summary>
        event EventHandler<KeyboardMode> KeyboardModeChanged;

        /// <summary>
        /// Sets the window handle pointer for receiving messages.
        /// </summary>
        /// <param name="handle">The message receiving handle.</param>
        void SetWndHandlePtr(nint handle);

        /// <summary>
        /// Handles incoming messages via WndProc.
        /// </summary>
        /// <param name="hwnd">The handle of the window.</param>
        /// <param name="msg">The message to process.</param>
        /// <param name="wParam">Additional information related to the message.</param>
        /// <param name="lParam">Additional information related to the message.</param>
        /// <param name="handled">Indicates whether the message has been handled. If true, other message handlers may not be called.</param>
        /// <returns>The result of the message handling.</returns>
        nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled);
    }
}
