using Torderel.CalvaNor.Cryptography;
using System.Threading.Tasks;

namespace Torderel.CalvaNor.AuthToken.Contract
{
    /// <summary>
    /// Supplies access tokens or TmsApiError names as plain strings.
    /// </summary>
    public interface ITmsRestApiService
    {
        /// <summary>
        /// Updates Token (async).
        /// </summary>
        /// <param name="silentMode">TORDEREL authentication service silent mode.</param>
        /// <returns> Task with token </returns>
        Task<string> UpdateTokenAsync(SilentMode silentMode);
    }

    /// <summary>
    /// Api errors.
    /// </summary>
    public enum TmsApiError
    {
        /// <summary>
        /// None - No error
        /// </summary>
        None,
        /// <summary>
        /// Authentication - Authentication failed.
        /// </summary>
        Authentication,
        /// <summary>
        /// HttpRequest - Not allowed Http request and result.
        /// </summary>
        HttpRequest,
        /// <summary>
        /// NotSuccessful - Http request not successful.
        /// </summary>
        NotSuccessful,
        /// <summary>
        /// Deserialize - Error on deserializing http result.
        /// </summary>
        Deserialize,
        /// <summary>
        /// TimeDifference - Time difference between client and server.
        /// </summary>
        TimeDifference,
        /// <summary>
        /// Grant refused without a time difference between client and server; reported apart from
        /// TimeDifference.
        /// </summary>
        InvalidGrant,
        /// <summary>
        /// Successful - All fine.
        /// </summary>
        Successful
    }
}
