#nullable enable
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;

namespace Torderel.CalvaNor.CredentialUi.Contract;

public interface ISmartCardCredentialUi
{
    /// <summary>
    /// Nullable result fields stay null when the user gives no such input; Codepage is null when
    /// unknown.
    /// </summary>
    Task<(SmartCardAction? Action, SecureString? CurrentPin, SecureString? NewPin, string Locale, uint? Codepage)> Begin(
        SmartCardAction action,
        SmartCardActionArgs? args = null,
        bool waitForUserAction = true);

    /// <summary>
    /// Shows the error to the user for another attempt within the same dialog session.
    /// </summary>
    Task<(SmartCardAction? Action, SecureString? CurrentPin, SecureString? NewPin, string Locale, uint? Codepage)> Retry(
        SmartCardError error,
        bool waitForUserAction = true);

    /// <summary>
    /// Closes the dialog session opened by Begin.
    /// </summary>
    Task End();

    void BringToFront();
}
