using IdentityModel;
using IdentityModel.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Torderel.CalvaNor.AuthToken.Contract;
using Torderel.CalvaNor.Cryptography;
using Torderel.CalvaNor.IdentityModel.Tokens;
using Torderel.CalvaNor.Info;

namespace Torderel.CalvaNor.AuthToken.Services
{
    /// <summary>
    /// Gets access tokens from the TMS token service: OpenID discovery on the authority, a
    /// jwt-bearer grant whose assertion is signed with the certificate set by SetCertificate, the
    /// refresh-token grant and revocation. The failures that TmsRestApiService tells apart are
    /// returned as TmsApiError names in place of a token, any other failure as an empty string.
    /// </summary>
    public class AuthenticationTokenService : IAuthenticationTokenService, IDisposable
    {
        private const string ClientId = "YOUR_CLIENT_ID";
        private const string ClientSecret = "YOUR_CLIENT_SECRET";
        private const string Scope = "openid";
        private const string Audience = "datapower";

        private readonly ILogger<AuthenticationTokenService> _logger;
        private readonly IHttpClientService _httpClientService;
        private readonly IAppSettingsAuthTokenService _appSettingsService;
        private readonly IUserSettingsAuthTokenService _userSettingsService;
        private readonly IOptions<AuthenticationTokenServiceOptions> _options;
        private X509Certificate2? _certificate;
        private DiscoveryDocumentResponse? _lastDiscoveryResponse;
        private string _accessToken = string.Empty;
        private string _refreshToken = string.Empty;
        private bool _isProxySet;
        private bool _isDisposed;

        /// <summary>
        /// Constructor of the <see cref="AuthenticationTokenService"/> class.
        /// </summary>
        public AuthenticationTokenService(ILogger<AuthenticationTokenService> logger, IHttpClientService httpClientService,
            IAppSettingsAuthTokenService appSettingsService, IUserSettingsAuthTokenService userSettingsService,
            IOptions<AuthenticationTokenServiceOptions> options)
        {
            _logger = logger;
            _httpClientService = httpClientService;
            _appSettingsService = appSettingsService;
            _userSettingsService = userSettingsService;
            _options = options;
            _logger.LogInformation("Constructor");
        }

        /// <summary>
        /// Gets the access token (async): by the refresh token when there is one, else by a new
        /// grant. Silent signs the assertion with the key opened without any dialog.
        /// </summary>
        /// <param name="silentMode">TORDEREL authentication service silent mode.</param>
        /// <returns>Access token, the TmsApiError name of a known failure, or an empty string.</returns>
        public async Task<string> GetAccessTokenAsync(SilentMode silentMode)
        {
            _logger.LogInformation("{0}, SilentMode: {1}", nameof(GetAccessTokenAsync), silentMode);
            var result = string.Empty;
            try
            {
                await SetProxyAsync().ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(_refreshToken) && await RefreshTokensAsync().ConfigureAwait(true))
                {
                    result = _accessToken;
                }
                else if (_certificate != null && await UpdateEndpointsAsync().ConfigureAwait(true))
                {
                    var error = await RequestTokensAsync(silentMode).ConfigureAwait(true);
                    result = error switch
                    {
                        TmsApiError.Successful => _accessToken,
                        TmsApiError.NotSuccessful or TmsApiError.Deserialize => string.Empty,
                        _ => error.ToString()
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - on ", nameof(GetAccessTokenAsync)));
            }

            _logger.LogInformation("End: {0}", nameof(GetAccessTokenAsync));
            return result;
        }

        /// <summary>
        /// Sets the certificate that signs the assertion; the tokens of the previous one are dropped.
        /// </summary>
        /// <param name="x509Certificate2">X509Certificate2 object.</param>
        public void SetCertificate(X509Certificate2 x509Certificate2)
        {
            _logger.LogInformation("{0}", nameof(SetCertificate));
            _certificate = x509Certificate2;
            _accessToken = string.Empty;
            _refreshToken = string.Empty;
        }

        /// <summary>
        /// Revokes the access token and the refresh token (async); both are dropped even when the
        /// request fails.
        /// </summary>
        /// <returns>True if success otherwise false.</returns>
        public async Task<bool> RevokeTokensAsync()
        {
            _logger.LogInformation("{0}", nameof(RevokeTokensAsync));
            var successful = true;
            foreach (var token in new[] { _accessToken, _refreshToken }.Where(token => !string.IsNullOrWhiteSpace(token)))
            {
                try
                {
                    using var request = new TokenRevocationRequest
                    {
                        Address = _lastDiscoveryResponse?.RevocationEndpoint,
                        ClientId = ClientId,
                        ClientSecret = ClientSecret,
                        ClientCredentialStyle = ClientCredentialStyle.AuthorizationHeader,
                        Token = token
                    };
                    var response = await _httpClientService.HttpClient.RevokeTokenAsync(request).ConfigureAwait(true);
                    if (response.IsError)
                    {
                        _logger.LogError("Error - Revocation was not successful. Error: {0}", response.Error);
                    }
                    successful &= !response.IsError;
                }
                catch (Exception ex)
                {
                    _logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - on ", nameof(RevokeTokensAsync)));
                    successful = false;
                }
            }

            _accessToken = string.Empty;
            _refreshToken = string.Empty;
            _logger.LogInformation("End: {0}, successful: {1}", nameof(RevokeTokensAsync), successful);
            return successful;
        }

        /// <summary>
        /// Disposes the instance; the tokens are revoked in the background.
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
        /// Disposes the instance.
        /// </summary>
        /// <param name="disposing">If true all resources should be disposed.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_isDisposed)
            {
                _ = RevokeTokensAsync();
                _isDisposed = true;
            }
        }

        /// <summary>
        /// HttpClientService has no client until a proxy mode is set, so the user's proxy settings
        /// are loaded and applied before the first request.
        /// </summary>
        private async Task SetProxyAsync()
        {
            if (!_isProxySet)
            {
                await _userSettingsService.LoadAsync().ConfigureAwait(true);
                var proxy = _userSettingsService.ProxySettings;
                _httpClientService.SetProxy(proxy.ProxyMode, proxy.BypassOnLocal, proxy.Hostname, proxy.Port, proxy.UserName, proxy.UserPassword);
                _isProxySet = true;
            }
        }

        /// <summary>
        /// The configured address for the current stage; without a stage file the configured
        /// address as written.
        /// </summary>
        private string GetStageSpecificAddress(string address)
        {
            try
            {
                return TorderelStaging.GetStageSpecificUri(address).ToString();
            }
            catch (FileNotFoundException)
            {
                return address;
            }
        }

        private async Task<bool> UpdateEndpointsAsync()
        {
            using var request = new DiscoveryDocumentRequest
            {
                Address = GetStageSpecificAddress(_options.Value.Authority),
                Policy = new DiscoveryPolicy
                {
                    AdditionalEndpointBaseAddresses = _options.Value.AdditionalEndpointBaseAddresses.Select(GetStageSpecificAddress).ToList()
                }
            };
            var fileVersionInfo = _appSettingsService.FileVersionInfo;
            request.Headers.Add("CN", AsciifyAndTrim(Environment.MachineName, 10));
            request.Headers.Add("PN", AsciifyAndTrim(fileVersionInfo.ProductName, 24));
            request.Headers.Add("PH", AsciifyAndTrim(fileVersionInfo.CompanyName, 10));
            request.Headers.Add("PV", AsciifyAndTrim(fileVersionInfo.ProductVersion, 10));
            request.Headers.Add("TORDEREL_REQUEST_ID", Guid.NewGuid().ToString());

            _lastDiscoveryResponse = await _httpClientService.HttpClient.GetDiscoveryDocumentAsync(request).ConfigureAwait(true);
            if (_lastDiscoveryResponse.IsError)
            {
                _logger.LogError("Error - Discovery document request was not successful. Error: {0}", _lastDiscoveryResponse.Error);
            }
            return !_lastDiscoveryResponse.IsError;
        }

        /// <summary>
        /// jwt-bearer grant; a refused grant is put down to the clock when the authority's time is
        /// more than 300 seconds away from ours, since the assertion lives one minute.
        /// </summary>
        private async Task<TmsApiError> RequestTokensAsync(SilentMode silentMode)
        {
            using var request = CreateTokenRequest(silentMode);
            var response = await _httpClientService.HttpClient.RequestTokenAsync(request).ConfigureAwait(true);
            if (StoreTokens(response))
            {
                return TmsApiError.Successful;
            }
            if (!response.IsError)
            {
                return TmsApiError.NotSuccessful;
            }

            _logger.LogError("Error - Token request was not successful. Error: {0} ErrorDescription: {1}", response.Error, response.ErrorDescription);
            if (Equals(response.Error, "invalid_grant"))
            {
                return await IsSystemTimeCorrectAsync().ConfigureAwait(true) ? TmsApiError.InvalidGrant : TmsApiError.TimeDifference;
            }
            if (response.Error?.StartsWith("An invalid request") == true)
            {
                return TmsApiError.Deserialize;
            }
            return response.Error switch
            {
                "Unauthorized" => TmsApiError.Authentication,
                "invalid_scope" => TmsApiError.HttpRequest,
                _ => TmsApiError.NotSuccessful
            };
        }

        private async Task<bool> RefreshTokensAsync()
        {
            using var request = new RefreshTokenRequest
            {
                Address = _lastDiscoveryResponse?.TokenEndpoint,
                ClientId = ClientId,
                ClientSecret = ClientSecret,
                ClientCredentialStyle = ClientCredentialStyle.AuthorizationHeader,
                RefreshToken = _refreshToken
            };
            var response = await _httpClientService.HttpClient.RequestRefreshTokenAsync(request).ConfigureAwait(true);
            if (response.IsError)
            {
                _logger.LogWarning("Refresh the AccessToken was not successful. Error: {0}", response.Error);
            }
            return StoreTokens(response);
        }

        /// <summary>
        /// Keeps the tokens of a successful response whose id token is valid; otherwise drops both.
        /// </summary>
        private bool StoreTokens(TokenResponse response)
        {
            var valid = !response.IsError && ValidateIdentityToken(response.IdentityToken);
            _accessToken = valid ? response.AccessToken ?? string.Empty : string.Empty;
            _refreshToken = valid ? response.RefreshToken ?? string.Empty : string.Empty;
            return valid;
        }

        /// <summary>
        /// The id token must be signed by one of the discovery key set's RSA signing keys, be issued
        /// by the discovered issuer and be meant for this client.
        /// </summary>
        private bool ValidateIdentityToken(string? identityToken)
        {
            try
            {
                var validationParameters = new TokenValidationParameters
                {
                    ValidIssuer = _lastDiscoveryResponse!.Issuer,
                    ValidAudience = ClientId,
                    IssuerSigningKeys = _lastDiscoveryResponse.KeySet!.Keys
                        .Where(key => key.Use == "sig" && !string.IsNullOrWhiteSpace(key.E) && !string.IsNullOrWhiteSpace(key.N))
                        .Select(CreateSigningKey)
                };
                new JwtSecurityTokenHandler().ValidateToken(identityToken, validationParameters, out _);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(string.Concat("Warning (Exception) - ", ex.Message, " - IdentityToken validation was not successful."));
                return false;
            }
        }

        private static SecurityKey CreateSigningKey(global::IdentityModel.Jwk.JsonWebKey jsonWebKey)
        {
            return new RsaSecurityKey(new RSAParameters { Exponent = Base64Url.Decode(jsonWebKey.E), Modulus = Base64Url.Decode(jsonWebKey.N) })
            {
                KeyId = jsonWebKey.Kid
            };
        }

        /// <summary>
        /// The assertion names the certificate by issuer and serial number and is valid for one
        /// minute.
        /// </summary>
        private TokenRequest CreateTokenRequest(SilentMode silentMode)
        {
            SecurityKey key = silentMode == SilentMode.Silent ? new X509SilentSecurityKey(_certificate!) : new X509SecurityKey(_certificate!);
            var header = new JwtHeader(new SigningCredentials(key, SecurityAlgorithms.RsaSha256));
            header.Add("issuerName", _certificate!.Issuer);
            header.Add("serialNumber", _certificate.SerialNumber);
            var now = DateTime.UtcNow;
            var claims = new List<Claim>
            {
                new Claim("jti", Guid.NewGuid().ToString()),
                new Claim("sub", _certificate.SerialNumber + "@" + _certificate.Issuer),
                new Claim("iat", now.ToEpochTime().ToString(CultureInfo.InvariantCulture), ClaimValueTypes.Integer64)
            };
            var assertion = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(header, new JwtPayload(ClientId, Audience, claims, now, now.AddMinutes(1.0))));
            var request = new TokenRequest
            {
                Address = _lastDiscoveryResponse!.TokenEndpoint,
                ClientId = ClientId,
                ClientSecret = ClientSecret,
                GrantType = OidcConstants.GrantTypes.JwtBearer,
                ClientCredentialStyle = ClientCredentialStyle.AuthorizationHeader
            };
            request.Parameters.Add("assertion", assertion);
            request.Parameters.Add("scope", Scope);
            return request;
        }

        /// <summary>
        /// Compares our clock with the Date header of the authority; without one the clock counts
        /// as correct.
        /// </summary>
        private async Task<bool> IsSystemTimeCorrectAsync()
        {
            try
            {
                using var response = await _httpClientService.HttpClient.GetAsync(GetStageSpecificAddress(_options.Value.Authority), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(true);
                var timeDifference = DateTime.UtcNow.Subtract(response.Headers.Date?.UtcDateTime ?? DateTime.UtcNow).TotalSeconds;
                _logger.LogWarning("IsSystemTimeCorrect - timeDifference: {0} seconds", timeDifference);
                return Math.Abs(timeDifference) <= 300;
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - while getting the authority's time"));
                return true;
            }
        }

        /// <summary>
        /// Header values are ASCII; a longer text keeps its first and last characters and loses the
        /// middle.
        /// </summary>
        private static string AsciifyAndTrim(string? text, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            var ascii = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(text));
            var numToDel = ascii.Length - maxChars;
            return numToDel > 0 ? ascii.Remove(maxChars / 2, numToDel) : ascii;
        }
    }
}
