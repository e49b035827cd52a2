/*
 * Turns the result of the authentication token service into a token string for callers. The token
 * service reports some failures by returning a TmsApiError name as its text, so UpdateTokenAsync
 * compares the result against those names, logs a warning and passes the same name on. Any other
 * non-blank text is treated as the token. Blank results and exceptions both yield an empty string,
 * and failures inside the token call are logged rather than rethrown.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Torderel.CalvaNor.Cryptography;
using System.Diagnostics.CodeAnalysis;
using Torderel.CalvaNor.AuthToken.Contract;

namespace Torderel.CalvaNor.AuthToken.Services
{
    public class TmsRestApiService : ITmsRestApiService, IDisposable
    {
        private readonly ILogger<TmsRestApiService> _logger;
        /// <summary>
        /// Source of either the access token or an error name.
        /// </summary>
        private readonly IAuthenticationTokenService _authenticationTokenService;
        private readonly IHttpClientService _httpClientService;
        private bool _isDisposed;

        /// <summary>
        /// Constructor of the <see cref="TmsRestApiService"/> class.
        /// </summary>
        /// <param name="logger">logger</param>
        /// <param name="authenticationTokenService">authenticationTokenService</param>
        /// <param name="httpClientService">httpClientService</param>
        public TmsRestApiService(ILogger<TmsRestApiService> logger, IAuthenticationTokenService authenticationTokenService, IHttpClientService httpClientService)
        {
            _logger = logger;
            _authenticationTokenService = authenticationTokenService;
            _httpClientService = httpClientService;
            _logger.LogInformation("Constructor");
        }

        /// <summary>
        /// Disposes the instance.
        /// </summary>
        public void Dispose()
        {
            _logger.LogInformation("Dispose");
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Updates the token (async).
        /// </summary>
        /// <param name="silentMode">TORDEREL authentication service silent mode.</param>
        /// <returns> Task with token </returns>
        public async Task<string> UpdateTokenAsync(SilentMode silentMode)
        {
            _logger.LogInformation("{0}", nameof(UpdateTokenAsync));

            // Stays empty unless a branch below assigns it, so null, blank or failed results all
            // return empty text.
            string tokenForAccess = string.Empty;

            try
            {
                string? accessToken = await _authenticationTokenService.GetAccessTokenAsync(silentMode).ConfigureAwait(true);  // Believing that this resumes on the client context. Generally its better to ConfigureAwait(false) in Services

                // Ordinal, case-sensitive match against the enum name: a result of
                // "TimeDifference" returns "TimeDifference", not a token. The four names are
                // checked before the non-blank test, so they are never handed on as tokens.
                if (string.Equals(accessToken, TmsApiError.TimeDifference.ToString()))
                {
                    tokenForAccess = TmsApiError.TimeDifference.ToString();
                    _logger.LogWarning("TimeDifference between Server and Client.");
                }
                else if (string.Equals(accessToken, TmsApiError.InvalidGrant.ToString()))
                {
                    tokenForAccess = TmsApiError.InvalidGrant.ToString();
                    _logger.LogWarning("InvalidGrant without TimeDifference between Server and Client.");
                }
                else if (string.Equals(accessToken, TmsApiError.HttpRequest.ToString()))
                {
                    tokenForAccess = TmsApiError.HttpRequest.ToString();
                    _logger.LogWarning("HttpRequest Failure.");
                }
                else if (string.Equals(accessToken, TmsApiError.Authentication.ToString()))
                {
                    tokenForAccess = TmsApiError.Authentication.ToString();
                    _logger.LogWarning("Authentication Failure.");
                }
                else if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    // Any other non-blank text is returned unchanged as the access token.
                    tokenForAccess = accessToken;
                }
                else
                {
                    _logger.LogWarning("Update token not successful. No AccessToken.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the token service are logged with their message only and
                // swallowed, and the empty default is returned.
                _logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - An error occurred on UPDATE"));
            }

            _logger.LogInformation("End: {0}", nameof(UpdateTokenAsync));
            return tokenForAccess;
        }

        /// <summary>
        /// Disposes the instance.
        /// </summary>
        /// <param name="disposing">If true all resources should be disposed.</param>
        protected virtual void Dispose([SuppressMessage("", "RCS1175", Justification = "IOC false positiv")] bool disposing)
        {
            // No resources are held, so disposing only records the state, and repeated calls do
            // nothing.
            if (disposing && !_isDisposed)
            {
                // Dispose managed resources.
                _isDisposed = true;
            }
        }
    }
}
