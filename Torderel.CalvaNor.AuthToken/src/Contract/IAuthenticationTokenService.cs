using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Torderel.CalvaNor.Cryptography;
namespace Torderel.CalvaNor.AuthToken.Contract
{
    /// <summary>
    /// Handles the TORDEREL authentication token service.
    /// </summary>
    public interface IAuthenticationTokenService
    {
        /// <summary>
        /// Gets the Access token (async).
        /// </summary>
        /// <param name="silentMode">TORDEREL authentication service silent mode.</param>
        /// <returns>Access token as strnig</returns>
        Task<string> GetAccessTokenAsync(SilentMode silentMode);

        /// <summary>
        /// Sets the certificate with x509store.
        /// </summary>
        /// <param name="x509Certificate2">X509Certificate2 object.</param>
        void SetCertificate(X509Certificate2 x509Certificate2);
        
        /// <summary>
        /// Revokes all tokens (async).
        /// </summary>
        /// <returns>True if success otherwise false.</returns>
        Task<bool> RevokeTokensAsync();
    }
}
