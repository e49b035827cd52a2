using System.Security;
using System.Security.Cryptography.X509Certificates;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;

namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// The smart card as the app sees it: login state, card and reader events, and the card's
/// cryptographic operations.
/// </summary>
public interface ISmartCardServiceAdapter
{
    event EventHandler<bool> IsAuthenticatedChanged;

    event EventHandler<bool> IsSmartCardInsertedChanged;

    event EventHandler<bool> IsKeyPadReaderChanged;

    bool IsAvailable { get; }

    bool IsAuthenticated { get; }

    bool IsKeyPadReader { get; }

    bool IsSmartCardInserted { get; }

    string UserName { get; }

    string SerialNumber { get; }

    X509Certificate2 Certificate { get; }

    /// <summary>
    /// Without a certificate, the card's authentication certificate is looked up.
    /// </summary>
    Task<AuthenticateResult> AuthenticateAsync(SecureString pin, X509Certificate2 certificate = null);

    void DeAuthenticate();

    Task<string> EncryptAsync(SecureString text, string pubCert);

    Task<string> SignAsync(Response response);

    Task<string> EncryptPasswordAsync(SecureString plainPassword);

    Task<SecureString> DecryptPasswordAsync(string base64EncodedEncryptedPassword);
}
