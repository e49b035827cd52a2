using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// Access tokens of the TMS token service, granted for the certificate of the logged-in card.
/// </summary>
public interface IAuthenticationTokenService
{
    void SetCertificate(X509Certificate2 x509Certificate2);

    /// <summary>
    /// The access token, or the name of a <see cref="TmsApiError"/> or an empty string when none
    /// could be had.
    /// </summary>
    Task<string> GetAccessTokenAsync();

    Task<bool> RevokeTokensAsync();
}
