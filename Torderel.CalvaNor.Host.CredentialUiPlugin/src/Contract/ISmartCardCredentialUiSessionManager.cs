using System.Security;

using Torderel.CalvaNor.CredentialUi.Contract;

namespace Torderel.CalvaNor.Host.CredentialUiPlugin.Contract;

/// <summary>
/// Manages locks for concurrent access to SmartCardCredentialUi methods. Only one client/end process has access to smart card UI at a time.
/// Waits until the running operation has finished or immediately return a result if the running operation is not in the wait list.
/// </summary>
public interface ISmartCardCredentialUiSessionManager
{
    /// <summary>
    /// Non-owners get a result without secrets, either at once or after waiting for the current
    /// session to finish.
    /// </summary>
    Task<(SmartCardAction? exitAction, SecureString? pins, SecureString? puk, string? transactionText, uint? codepage)> Begin(object owner, SmartCardAction action, SmartCardActionArgs? args = default);
    /// <summary>
    /// Only the current owner may call Retry; any other caller gets an InvalidOperationException.
    /// </summary>
    Task<(SmartCardAction? exitAction, SecureString? pins, SecureString? puk, string? transactionText, uint? codepage)> Retry(object owner, SmartCardError error, string[]? waitForActions = null);
    /// <summary>
    /// End returns false if the owner does not hold the session; in that case nothing is closed.
    /// </summary>
    bool End(object owner);
    bool TryCloseSession(object owner);
    bool TryOpenSession(object owner);
}
