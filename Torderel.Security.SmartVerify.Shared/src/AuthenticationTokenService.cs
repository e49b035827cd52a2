/*
 * Obtains, refreshes and revokes OAuth access tokens for a client that proves its identity with an
 * X.509 certificate. SetCertificate stores the certificate, clears the tokens and fills the
 * client-info values once. GetAccessTokenAsync then either refreshes with a stored refresh token,
 * or reads the discovery document and exchanges a certificate-signed JWT assertion for new tokens.
 * Every new token pair is kept only after its identity token passes checks against the issuer and
 * signing keys from the last discovery response. The token strings, endpoints and discovery
 * response are instance fields shared by all of these methods, so the calls depend on what earlier
 * calls stored.
 */
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.AuthenticationTokenServiceDtos;
using IdentityModel;
using IdentityModel.Client;
using IdentityModel.Jwk;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Torderel.CalvaNor.Info;

namespace Torderel.Security.SmartVerify.Shared.Services;

/// <summary>
/// Holds one token pair at a time. SetCertificate must run before GetAccessTokenAsync can do
/// anything but return an error name.
/// </summary>
public class AuthenticationTokenService : IAuthenticationTokenService, IDisposable
{
    /// <summary>
    /// Sent in the Authorization header on token, refresh and revocation requests. It is also the
    /// issuer of the assertion and the audience an identity token must carry.
    /// </summary>
    private const string ClientId = "YOUR_CLIENT_ID";

    private const string ClientSecret = "YOUR_CLIENT_SECRET";

    /// <summary>
    /// Sent only with the first jwt-bearer request. The refresh request carries no scope parameter.
    /// </summary>
    private const string Scope = "openid torderel:base:smartverify";

    /// <summary>
    /// Becomes the aud claim of the signed assertion, not of any token this class receives.
    /// </summary>
    private const string Audience = "datapower";

    private readonly IAppSettingsService _appSettingsService;

    private readonly IHttpClientService _httpClientService;

    private readonly ILogger<AuthenticationTokenService> _logger;

    private readonly IOptions<AuthenticationTokenServiceOptions> _options;
    /// <summary>
    /// Holds a real access token, an empty string, or the name of a TmsApiError that
    /// GetAccessTokenAsync wrote there. Callers receive whichever of these is present.
    /// </summary>
    private string _accessToken;

    /// <summary>
    /// Set to 90% of the token lifetime after issue, or to the current time when the tokens are
    /// cleared. GetAccessTokenAsync only logs it.
    /// </summary>
    private DateTime _accessTokenExpireTime;

    /// <summary>
    /// Guards InitializeParameters, so the header values come from the first SetCertificate call
    /// and later calls keep them.
    /// </summary>
    private bool _areParametersInitialized;

    /// <summary>
    /// Null until SetCertificate runs. GetAccessTokenAsync checks it before any network call.
    /// </summary>
    private X509Certificate2? _certificate;

    private string _company;

    private string _computerName;

    private bool _isDisposed;

    /// <summary>
    /// Set by UpdateEndpoints and read again by ValidateIdentityToken for the issuer and key set.
    /// Tokens exist only after a discovery has succeeded, so a refresh reuses that earlier
    /// response.
    /// </summary>
    private DiscoveryDocumentResponse _lastDiscoveryResponse;

    private string _productName;

    private string _productVersion;

    private string _refreshToken;

    /// <summary>
    /// Set to empty whenever discovery fails.
    /// </summary>
    private string _revokeTokenEndpoint;

    private string _tokenEndpoint;

    public AuthenticationTokenService(ILogger<AuthenticationTokenService> logger,
        IHttpClientService httpClientService,
        IAppSettingsService appSettingsService,
        IOptions<AuthenticationTokenServiceOptions> options)
    {
        _logger = logger;
        _httpClientService = httpClientService;
        _appSettingsService = appSettingsService;
        _options = options;
        _logger.LogInformation("Constructor");
        // Starts the token fields as empty strings rather than null, so the IsNullOrWhiteSpace
        // checks work from the first call.
        ResetTokens();
    }

    /// <summary>
    /// Trace of the results. With no certificate it returns "NotSuccessful". With a refresh token
    /// it returns the new token, or an empty string if the refresh fails. With neither, a failed
    /// discovery leaves "NotSuccessful", and a successful init stores the new token. After a failed
    /// init, the five listed errors put their name in _accessToken, and any other failure leaves
    /// the empty string from ResetTokens.
    /// </summary>
    public async Task<string> GetAccessTokenAsync()
    {
        _logger.LogInformation("Begin: {0}", "GetAccessTokenAsync");
        var tokenResultPair = new ValueTuple<bool, TmsApiError>(false, TmsApiError.NotSuccessful);
        // Seeds the return value with an error name, which survives unless a later branch
        // overwrites it.
        _accessToken = tokenResultPair.Item2.ToString();
        _logger.LogWarning("GetAccessTokenAsync - tokenResultPair {0} {1}",
            tokenResultPair.Item1.ToString(), tokenResultPair.Item2.ToString());
        _logger.LogWarning("GetAccessTokenAsync - DateTime.UtcNow : {0}", DateTime.UtcNow);
        _logger.LogWarning("GetAccessTokenAsync - accessTokenExpireTime : {0}", _accessTokenExpireTime);
        try
        {
            if (_certificate != null)
            {
                _logger.LogWarning("GetAccessTokenAsync - Cert : {0}", _certificate.SerialNumber);

                // The refresh result is ignored. RefreshTokensAsync itself either stores new
                // tokens or clears them, and _accessToken reflects that.
                if (!string.IsNullOrWhiteSpace(_refreshToken))
                    await RefreshTokensAsync().ConfigureAwait(true);
                else
                {
                    // Discovery must succeed first, because it supplies the token endpoint and the
                    // issuer and keys used to validate the identity token.
                    var updateResult = await UpdateEndpoints().ConfigureAwait(true);
                    if (updateResult)
                    {
                        tokenResultPair = await InitRefreshAndAccessTokens().ConfigureAwait(true);

                        _logger.LogInformation(
                            "GetAccessTokenAsync - tokenResultPair Item1: {0} Item2: {1}",
                            tokenResultPair.Item1.ToString(),
                            tokenResultPair.Item2.ToString());

                        // A plain NotSuccessful result is not written out, so the caller gets the
                        // empty string set by ResetTokens inside InitRefreshAndAccessTokens.
                        if (!tokenResultPair.Item1 &&
                            (tokenResultPair.Item2 == TmsApiError.TimeDifference ||
                             tokenResultPair.Item2 == TmsApiError.InvalidGrant ||
                             tokenResultPair.Item2 == TmsApiError.HttpRequest ||
                             tokenResultPair.Item2 == TmsApiError.Deserialize ||
                             tokenResultPair.Item2 == TmsApiError.Authentication))
                            _accessToken = tokenResultPair.Item2.ToString();
                    }
                    else
                        _logger.LogError("Error beim UpdateEndpoints!");
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged. The method still returns whatever _accessToken held when
            // the exception was thrown.
            _logger.LogError("Error (Exception) - {ExceptionMessage} - Exception on get", ex.Message);
        }

        _logger.LogInformation("End: {0}", "GetAccessTokenAsync");
        return _accessToken;
    }

    /// <summary>
    /// Replacing the certificate drops the current pair without revoking it, so the next
    /// GetAccessTokenAsync starts a full discovery and assertion exchange.
    /// </summary>
    public void SetCertificate(X509Certificate2 x509Certificate2)
    {
        _logger.LogInformation("Begin: {0}", "SetCertificate");
        _certificate = x509Certificate2;
        ResetTokens();
        InitializeParameters();
        _logger.LogInformation("End: {0}", "SetCertificate");
    }

    /// <summary>
    /// Revokes the access token, then the refresh token, and returns the AND of both results. With
    /// no tokens it returns true. Each revoke helper clears its token whatever the server answers.
    /// </summary>
    public async Task<bool> RevokeTokensAsync()
    {
        _logger.LogInformation("Begin: {0}", "RevokeTokensAsync");
        var successful = true;
        try
        {
            if (!string.IsNullOrWhiteSpace(_accessToken))
                successful &= await RevokeAccessToken().ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(_refreshToken))
                successful &= await RevokeRefreshToken().ConfigureAwait(true);
            if (successful)
                _logger.LogWarning("RevokeTokensAsync - successful {0}", successful);
            else
                _logger.LogError("Error - RevokeTokensAsync - successful {0}", successful);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExceptionMessage} - Exception on revoke", ex.Message);
        }

        _logger.LogInformation("End: {0}", "RevokeTokensAsync");
        return successful;
    }

    /// <summary>
    /// The _isDisposed flag makes a second Dispose call do nothing.
    /// </summary>
    public void Dispose()
    {
        _logger.LogInformation("Dispose");
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (!_isDisposed)
            {
                // RevokeTokensAsync is started here but not awaited, so Dispose can return before
                // the revocation requests finish.
                RevokeTokensAsync();
                _isDisposed = true;
            }
        }
    }

    /// <summary>
    /// Returns true only when the discovery document loads without error. In that case the token
    /// and revocation endpoints are replaced. Any exception or error response leaves false.
    /// </summary>
    private async Task<bool> UpdateEndpoints()
    {
        _logger.LogInformation("Begin: {0}", "UpdateEndpoints");
        var successful = false;
        try
        {
            // The request is built from options on every call. A new TORDEREL_REQUEST_ID is
            // generated each time.
            using (var discoveryDocumentRequest = CreateDiscoveryDocumentRequest())
            {
                // The request object is disposed once this using block ends, after the response is
                // stored.
                _lastDiscoveryResponse = await _httpClientService.HttpClient
                    .GetDiscoveryDocumentAsync(discoveryDocumentRequest).ConfigureAwait(true);

                // IsError is also set when the policy rejects endpoints outside the authority and
                // the additional base addresses.
                if (_lastDiscoveryResponse.IsError)
                {
                    _tokenEndpoint = string.Empty;
                    _revokeTokenEndpoint = string.Empty;
                    _logger.LogError("Error - Discovery document request was not successful. Error: {0}",
                        _lastDiscoveryResponse.Error);
                }
                else
                {
                    _tokenEndpoint = _lastDiscoveryResponse.TokenEndpoint;
                    _revokeTokenEndpoint = _lastDiscoveryResponse.RevocationEndpoint;
                    _logger.LogInformation("TokenEndpoint: {0} RevocationEndpoint: {1}", _tokenEndpoint,
                        _revokeTokenEndpoint);
                    successful = true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExceptionMessage} - Exception on update", ex.Message);
        }

        _logger.LogInformation("End: {0}", "UpdateEndpoints");
        return successful;
    }

    /// <summary>
    /// Sends the access token to the revocation endpoint, using the same client credentials in the
    /// Authorization header as the token requests.
    /// </summary>
    private async Task<bool> RevokeAccessToken()
    {
        _logger.LogInformation("Begin: {0}", "RevokeAccessToken");
        var successful = false;
        try
        {
            var tokenRevocationRequest = new TokenRevocationRequest
            {
                Address = _revokeTokenEndpoint,
                ClientId = ClientId,
                ClientSecret = ClientSecret,
                ClientCredentialStyle = ClientCredentialStyle.AuthorizationHeader,
                Token = _accessToken
            };
            using (tokenRevocationRequest)
            {
                var tokenRevocationResponse = await _httpClientService.HttpClient
                    .RevokeTokenAsync(tokenRevocationRequest).ConfigureAwait(true);
                if (tokenRevocationResponse.IsError)
                {
                    _logger.LogError("Error - Revocation of the AccessToken was not successful. Error: {0}",
                        tokenRevocationResponse.Error);
                }
                else
                {
                    _logger.LogInformation("Revocation of the AccessToken was successful.");
                    successful = true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExMessage} - in RevokeAccessToken", ex.Message);
        }

        // Runs after the try/catch, so the local token is dropped even when revocation failed or
        // threw. Its expiry is set to now.
        _accessToken = string.Empty;
        _accessTokenExpireTime = CalcAccessTokenExpireTime(0);
        _logger.LogInformation("End: {0}", "RevokeAccessToken");
        return successful;
    }

    /// <summary>
    /// Same shape as RevokeAccessToken, but it sends the refresh token and leaves the expiry time
    /// alone.
    /// </summary>
    private async Task<bool> RevokeRefreshToken()
    {
        _logger.LogInformation("Begin: {0}", "RevokeRefreshToken");
        var successful = false;
        try
        {
            var tokenRevocationRequest = new TokenRevocationRequest
            {
                Address = _revokeTokenEndpoint,
                ClientId = ClientId,
                ClientSecret = ClientSecret,
                ClientCredentialStyle = ClientCredentialStyle.AuthorizationHeader,
                Token = _refreshToken
            };
            using (tokenRevocationRequest)
            {
                var tokenRevocationResponse = await _httpClientService.HttpClient
                    .RevokeTokenAsync(tokenRevocationRequest).ConfigureAwait(true);
                if (tokenRevocationResponse.IsError)
                {
                    _logger.LogError("Error - Revocation of the RefreshToken was not successful. Error: {0}",
                        tokenRevocationResponse.Error);
                }
                else
                {
                    _logger.LogInformation("Revocation of the RefreshToken was successful.");
                    successful = true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExMessage} - in RevokeRefreshToken", ex.Message);
        }

        // Cleared in every case, so a failed revoke still stops later calls from trying to
        // refresh.
        _refreshToken = string.Empty;
        _logger.LogInformation("End: {0}", "RevokeRefreshToken");
        return successful;
    }

    /// <summary>
    /// Compares local UTC with the Date header of a remote response. The clocks count as in
    /// agreement within 300 seconds either way. For example, a local clock 360 seconds behind gives
    /// a difference of -360 and returns false.
    /// </summary>
    private bool IsSystemTimeCorrect()
    {
        _logger.LogInformation("Begin: {0}", "IsSystemTimeCorrect");
        var systemTime = DateTime.UtcNow;
        _logger.LogError("Error - IsSystemTimeCorrect - Systemzeit {0}", systemTime.ToString());
        // If the remote time cannot be read, the helper returns local time, so the difference is
        // about zero and the check passes.
        var torderelTime = GetTorderelTime();
        var timeDifference = systemTime.Subtract(torderelTime).TotalSeconds;
        _logger.LogError("Error - IsSystemTimeCorrect timeDifference: {0} seconds difference", timeDifference);
        if (Math.Abs(timeDifference) > 300)
        {
            _logger.LogError("Error - IsSystemTimeCorrect - false");
            return false;
        }

        _logger.LogWarning("IsSystemTimeCorrect - true");
        _logger.LogInformation("End: {0}", "IsSystemTimeCorrect");
        return true;
    }

    /// <summary>
    /// Reads the server time from the HTTP Date header of a GET to a fixed address. It blocks on
    /// .Result and reads only the headers.
    /// </summary>
    private DateTime GetTorderelTime()
    {
        _logger.LogInformation("Begin: {0}", "GetTorderelTime");
        using (var httpClient = new HttpClient())
        {
            try
            {
                var response = httpClient.GetAsync(@"https://www.vendor.example", HttpCompletionOption.ResponseHeadersRead)
                    .Result;
                if (response.Headers.Date.HasValue)
                {
                    var datetime = response.Headers.Date.Value;
                    _logger.LogWarning("GetTorderelTime - {0}", datetime);
                    return datetime.UtcDateTime;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error (Exception) - while getting Torderel Time : {0}", ex.Message);
                // Falls back to the local clock, which makes IsSystemTimeCorrect report true.
                return DateTime.UtcNow;
            }
        }

        return DateTime.UtcNow;
    }

    /// <summary>
    /// Exchanges a signed assertion for an access token and refresh token. It returns (true,
    /// Successful) only after the identity token validates. Every error path clears the stored
    /// tokens, and the error text is turned into a TmsApiError.
    /// </summary>
    private async Task<(bool, TmsApiError)> InitRefreshAndAccessTokens()
    {
        _logger.LogInformation("Begin: {0}", "InitRefreshAndAccessTokens");
        var result = new ValueTuple<bool, TmsApiError>(false, TmsApiError.NotSuccessful);
        try
        {
            using (var request = CreateRefreshTokenRequest())
            {
                var tokenResponse = await _httpClientService.HttpClient.RequestTokenAsync(request).ConfigureAwait(true);
                if (tokenResponse.IsError)
                {
                    _logger.LogError("Error - InitRefreshAndAccessTokens - tokenResponse Error {0}",
                        tokenResponse.Error);
                    // Logs each field of the error body. The body is parsed as a map from string
                    // to string.
                    if (tokenResponse.Json != null)
                    {
                        var errorFields =
                            JsonSerializer
                                .Deserialize<Dictionary<string, string>>(tokenResponse.Json.Value)
                                .ToList();
                        if (errorFields.Count > 0)
                            foreach (var errorField in errorFields)
                            {
                                _logger.LogError("{KeyName}: {KeyValue}", errorField.Key, errorField.Value);
                            }
                    }
                }

                if (tokenResponse.IsError)
                {
                    ResetTokens();
                    _logger.LogWarning(
                        "Request AccessToken and RefreshToken was not successful. Error: {0} ErrorDescription: {1}",
                        tokenResponse.Error,
                        tokenResponse.ErrorDescription);
                    // An invalid_grant error may come from clock skew, because the assertion is
                    // valid for only one minute. The time check picks TimeDifference when the
                    // clocks differ by more than 300 seconds, and InvalidGrant otherwise.
                    if (Equals(tokenResponse.Error, "invalid_grant"))
                        result = IsSystemTimeCorrect()
                            ? new ValueTuple<bool, TmsApiError>(false, TmsApiError.InvalidGrant)
                            : new ValueTuple<bool, TmsApiError>(false, TmsApiError.TimeDifference);
                    else
                    {
                        // Maps the remaining error strings. Text beginning "An invalid request"
                        // gives Deserialize, "Unauthorized" gives Authentication, and
                        // "invalid_scope" gives HttpRequest. Anything else gives NotSuccessful.
                        if (tokenResponse.Error.StartsWith("An invalid request"))
                            result = new ValueTuple<bool, TmsApiError>(false, TmsApiError.Deserialize);
                        else if (Equals(tokenResponse.Error, "Unauthorized"))
                            result = new ValueTuple<bool, TmsApiError>(false, TmsApiError.Authentication);
                        else if (Equals(tokenResponse.Error, "invalid_scope"))
                            result = new ValueTuple<bool, TmsApiError>(false, TmsApiError.HttpRequest);
                        else result = new ValueTuple<bool, TmsApiError>(false, TmsApiError.NotSuccessful);
                    }
                }
                else if (ValidateIdentityToken(tokenResponse.IdentityToken))
                {
                    // The tokens are stored only after ValidateIdentityToken succeeds. Its own
                    // reset on a bad key runs before these lines.
                    _accessToken = tokenResponse.AccessToken;
                    _refreshToken = tokenResponse.RefreshToken;
                    _accessTokenExpireTime = CalcAccessTokenExpireTime(tokenResponse.ExpiresIn);
                    _logger.LogInformation("Request AccessToken and RefreshToken was successful");
                    result = new ValueTuple<bool, TmsApiError>(true, TmsApiError.Successful);
                }
                else
                {
                    // A failed validation keeps the initial (false, NotSuccessful) result.
                    ResetTokens();
                    _logger.LogWarning(
                        "Request the AccessToken and RefreshToken was not successful. Validation failed.");
                }
            }
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError("Error (InvalidOperationException) - {ExMessage} - in InitRefreshAndAccessTokens",
                ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExMessage} - in InitRefreshAndAccessTokens", ex.Message);
        }

        if (result.Item1)
            _logger.LogWarning("InitRefreshAndAccessTokens - result {0}", result);
        _logger.LogInformation("End: {0}", "InitRefreshAndAccessTokens");
        return result;
    }

    /// <summary>
    /// Uses the endpoint from the last successful discovery, with no new discovery. On an error, a
    /// failed validation or an exception, both tokens are cleared and the next call goes back to
    /// the assertion flow.
    /// </summary>
    private async Task<bool> RefreshTokensAsync()
    {
        _logger.LogInformation("Begin: {0}", "RefreshTokensAsync");
        var successful = false;
        try
        {
            var refreshTokenRequest = new RefreshTokenRequest
            {
                Address = _tokenEndpoint,
                ClientId = ClientId,
                ClientSecret = ClientSecret,
                RefreshToken = _refreshToken
            };
            refreshTokenRequest.ClientCredentialStyle = ClientCredentialStyle.AuthorizationHeader;
            using (refreshTokenRequest)
            {
                var tokenResponse = await _httpClientService.HttpClient.RequestRefreshTokenAsync(refreshTokenRequest)
                    .ConfigureAwait(true);
                if (tokenResponse.IsError)
                {
                    ResetTokens();
                    _logger.LogError("Error - Refresh the AccessToken was not successful. Error: {0}, ErrorDescription: {1}",
                        tokenResponse.Error, tokenResponse.ErrorDescription);
                }
                else if (ValidateIdentityToken(tokenResponse.IdentityToken))
                {
                    _accessToken = tokenResponse.AccessToken;
                    // The stored refresh token is replaced by the one in the response, so each
                    // refresh token is used once.
                    _refreshToken = tokenResponse.RefreshToken;
                    _accessTokenExpireTime = CalcAccessTokenExpireTime(tokenResponse.ExpiresIn);
                    _logger.LogInformation("Refresh the AccessToken was successful.");
                    successful = true;
                }
                else
                {
                    ResetTokens();
                    _logger.LogWarning("Refresh the AccessToken was not successful. Validation failed.");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExMessage} - in RefreshTokensAsync", ex.Message);
            ResetTokens();
        }

        _logger.LogInformation("End: {0}", "RefreshTokensAsync");
        return successful;
    }

    /// <summary>
    /// Clears both tokens and sets the expiry to the current time. The revocation endpoint and the
    /// discovery response are kept.
    /// </summary>
    private void ResetTokens()
    {
        _logger.LogInformation("Begin: {0}", "ResetTokens");
        _accessToken = string.Empty;
        _accessTokenExpireTime = CalcAccessTokenExpireTime(0);
        _refreshToken = string.Empty;
        _logger.LogInformation("End: {0}", "ResetTokens");
    }

    /// <summary>
    /// Builds the discovery request from options each time. The authority and additional base
    /// addresses go through the stage-specific URI lookup, and the four client-info headers are
    /// attached.
    /// </summary>
    private DiscoveryDocumentRequest CreateDiscoveryDocumentRequest()
    {
        _logger.LogInformation("Begin: {0}", "CreateDiscoveryDocumentRequest");
        string address;
        var additionalEndpointBaseAddresses = new List<string>();

        try
        {
            address = TorderelStaging.GetStageSpecificUri(_options.Value.Authority).ToString();
            foreach (var policyAddress in _options.Value.AdditionalEndpointBaseAddresses)
                additionalEndpointBaseAddresses.Add(TorderelStaging.GetStageSpecificUri(policyAddress).ToString());
        }
        catch (FileNotFoundException ex)
        {
            // If the staging lookup throws FileNotFoundException, the raw configured addresses are
            // used instead.
            _logger.LogCritical("Critical (FileNotFoundException) - {ExMessage} - Exception on staging", ex.Message);
            address = _options.Value.Authority;
            foreach (var policyAddress in _options.Value.AdditionalEndpointBaseAddresses)
                additionalEndpointBaseAddresses.Add(policyAddress);
        }

        // The listed base addresses let the discovery policy accept endpoints hosted outside the
        // authority's own base address.
        var discoveryPolicy = new DiscoveryPolicy
        {
            AdditionalEndpointBaseAddresses = additionalEndpointBaseAddresses
        };
        var discoveryDocumentRequest = new DiscoveryDocumentRequest
        {
            Address = address,
            Policy = discoveryPolicy
        };
        _logger.LogInformation("Address: {0} AdditionalEndpointBaseAddresses: {1}",
            discoveryDocumentRequest.Address, discoveryDocumentRequest.Policy.AdditionalEndpointBaseAddresses);
        // These values come from InitializeParameters, which SetCertificate has already run by the
        // time GetAccessTokenAsync reaches discovery.
        discoveryDocumentRequest.Headers.Add("CN", _computerName);
        discoveryDocumentRequest.Headers.Add("PN", _productName);
        discoveryDocumentRequest.Headers.Add("PH", _company);
        discoveryDocumentRequest.Headers.Add("PV", _productVersion);
        discoveryDocumentRequest.Headers.Add("TORDEREL_REQUEST_ID", Guid.NewGuid().ToString());
        _logger.LogInformation("End: {0}", "CreateDiscoveryDocumentRequest");
        return discoveryDocumentRequest;
    }

    /// <summary>
    /// Keeps a 10% margin before the real expiry. For 3600 seconds the result is now plus 3240
    /// seconds, and for 0 it is now.
    /// </summary>
    private static DateTime CalcAccessTokenExpireTime(int expiredTimeInSeconds)
    {
        return DateTime.UtcNow.AddSeconds(expiredTimeInSeconds * 0.9);
    }

    /// <summary>
    /// Returns true only if ValidateToken accepts the token against the discovered issuer, the
    /// client id as audience and the discovered RSA keys. Any exception, including one for a null
    /// or expired token, yields false.
    /// </summary>
    private bool ValidateIdentityToken(string identityToken)
    {
        _logger.LogInformation("Begin: {0}", "ValidateIdentityToken");
        var validationResult = false;
        try
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            var validationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
            {
                ValidIssuer = _lastDiscoveryResponse.Issuer,
                ValidAudience = ClientId,
                IssuerSigningKeys = _lastDiscoveryResponse.KeySet.Keys
                    .Select(TryCreateSigningKey)
                    .Where(signingKey => signingKey != null)
            };
            tokenHandler.ValidateToken(identityToken, validationParameters, out _);
            validationResult = true;
            _logger.LogInformation("IdentityToken validation was successful.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Warning (Exception) - {EMessage} - IdentityToken validation was not successful.",
                ex.Message);
        }

        _logger.LogInformation("End: {0}", "ValidateIdentityToken");
        return validationResult;
    }

    /// <summary>
    /// Turns one JWK into an RSA key with the same key id. It returns null for keys without e and n
    /// or not marked for signing, and the caller filters those out.
    /// </summary>
    private Microsoft.IdentityModel.Tokens.SecurityKey TryCreateSigningKey(JsonWebKey jsonWebKey)
    {
        Microsoft.IdentityModel.Tokens.SecurityKey securityKey = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(jsonWebKey.E) && !string.IsNullOrWhiteSpace(jsonWebKey.N) &&
                jsonWebKey.Use == "sig")
            {
                var exponent = Base64Url.Decode(jsonWebKey.E);
                var modulus = Base64Url.Decode(jsonWebKey.N);
                securityKey = new Microsoft.IdentityModel.Tokens.RsaSecurityKey(new System.Security.Cryptography.RSAParameters
                {
                    Exponent = exponent,
                    Modulus = modulus
                })
                {
                    KeyId = jsonWebKey.Kid
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExMessage} - in TryCreateSigningKey", ex.Message);
            // Clears the stored tokens if a key cannot be decoded. In the init and refresh paths
            // this happens before new tokens would be stored.
            ResetTokens();
        }

        return securityKey;
    }

    /// <summary>
    /// Builds the jwt-bearer token request. The assertion is a JWT signed with RS256 by the
    /// certificate's key, and the certificate must hold a private key for WriteToken to sign it.
    /// </summary>
    private TokenRequest CreateRefreshTokenRequest()
    {
        _logger.LogInformation("Begin: {0}", "CreateRefreshTokenRequest");
        var dateTime = DateTime.UtcNow;
        _logger.LogWarning("TokenRequest time {0}", dateTime.ToString());
        var header = new JwtHeader(new Microsoft.IdentityModel.Tokens.SigningCredentials(
            new Microsoft.IdentityModel.Tokens.X509SecurityKey(_certificate), "RS256"));
        // The header also names the certificate by issuer and serial number.
        header.Add("issuerName", _certificate.Issuer);
        header.Add("serialNumber", _certificate.SerialNumber);
        // jti is new on each call. sub joins the serial and the issuer with "@", and iat is Unix
        // seconds typed as integer64 so it is written as a number.
        var claims = new List<Claim>
        {
            new("jti", Guid.NewGuid().ToString()),
            new("sub", _certificate.SerialNumber + "@" + _certificate.Issuer),
            new("iat", dateTime.ToEpochTime().ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo),
                "http://www.w3.org/2001/XMLSchema#integer64")
        };
        // The assertion is valid from now until one minute later, so a skewed clock makes the
        // server reject it.
        var payload = new JwtPayload(ClientId, Audience, claims, dateTime, dateTime.AddMinutes(1.0));
        var token = new JwtSecurityToken(header, payload);
        var assertion = new JwtSecurityTokenHandler().WriteToken(token);
        var tokenRequest = new TokenRequest
        {
            Address = _tokenEndpoint,
            ClientId = ClientId,
            ClientSecret = ClientSecret,
            GrantType = "urn:ietf:params:oauth:grant-type:jwt-bearer",
            ClientCredentialStyle = ClientCredentialStyle.AuthorizationHeader
        };
        // The assertion and scope go in the form body. Client id and secret go in the
        // Authorization header.
        tokenRequest.Parameters.Add("assertion", assertion);
        tokenRequest.Parameters.Add("scope", Scope);
        return tokenRequest;
    }

    /// <summary>
    /// Reads the company, product name and version from the app's file version info, and the
    /// machine name from the environment. Each value is shortened to fit its header.
    /// </summary>
    private void InitializeParameters()
    {
        if (!_areParametersInitialized)
        {
            _company = AsciifyAndTrim(_appSettingsService.FileVersionInfo.CompanyName, 10);
            _productName = AsciifyAndTrim(_appSettingsService.FileVersionInfo.ProductName, 24);
            _productVersion = AsciifyAndTrim(_appSettingsService.FileVersionInfo.ProductVersion, 10);
            _computerName = AsciifyAndTrim(Environment.MachineName, 10);
            _logger.LogInformation(
                                                    "AuthenticateParams Company={0}, ProductName={1}, ProductVersion={2}, ComputerName={3}",
                _company,
                _productName,
                _productVersion,
                _computerName);
            _areParametersInitialized = true;
        }
    }

    /// <summary>
    /// Returns an empty string for null or whitespace input. Longer text keeps its first maxChars/2
    /// characters and its last characters, so the result is exactly maxChars long.
    /// </summary>
    private static string AsciifyAndTrim(string text, int maxChars)
    {
        var result = string.Empty;
        if (!string.IsNullOrWhiteSpace(text))
        {
            var asciiText = Utf8ToAscii(text);
            var numToDel = asciiText.Length - maxChars;
            // For example, a 14-character text with maxChars 10 gives numToDel 4, which removes
            // four characters at index 5. "ABCDEFGHIJKLMN" becomes "ABCDEJKLMN".
            result = numToDel > 0 ? asciiText.Remove(maxChars / 2, numToDel) : asciiText;
        }

        return result;
    }

    /// <summary>
    /// Characters outside ASCII become "?" through the ASCII encoding's default replacement, so
    /// "Müller" becomes "M?ller" and the length is unchanged.
    /// </summary>
    private static string Utf8ToAscii(string text)
    {
        var utf8Bytes = Encoding.UTF8.GetBytes(text);
        var asciiBytes = Encoding.Convert(Encoding.UTF8, Encoding.ASCII, utf8Bytes);
        return Encoding.ASCII.GetString(asciiBytes);
    }
}
