/*
 * Callbacks a credential view raises for button, link, close and diagnostic events, plus the
 * config and the input maps it exposes.
 */
#nullable enable
using System.Collections.Generic;
using System.Security;

namespace Torderel.CalvaNor.CredentialUi.Contract;

public interface ICredentialUiService
{
    void OnActionButtonClicked();
    void OnCancelButtonClicked();
    void OnLinkClicked(string actionUri);
    bool OnViewClosing();
    void OnViewClosed();
    void OnDiagnosticInfo();
    CredentialUiConfig Config { get; }

    /// <summary>
    /// Secret entries are held as SecureString, kept apart from the plain strings in TextInput.
    /// </summary>
    IDictionary<string, SecureString> SecureInput { get; set; }
    IDictionary<string, string> TextInput { get; set; }
}
