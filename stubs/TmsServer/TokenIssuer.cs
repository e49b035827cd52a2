// Stand-in for the TMS server (not the real server), token side: the signing key, the issued tokens
// and the check of client assertions.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;

namespace TmsServer;

/// <summary>
/// Holds the stand-in's signing key and the tokens it has issued; checks client assertions
/// against the client certificates it trusts.
/// </summary>
public class TokenIssuer
{
    public record Grant(string ClientId, string Subject, string AccessToken, string RefreshToken);

    private readonly RsaSecurityKey _signingKey = new(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
    private readonly IReadOnlyList<X509Certificate2> _trustedClientCertificates;
    private readonly string _audience;
    private readonly ConcurrentDictionary<string, (Grant Grant, DateTime Expires)> _accessTokens = new();
    private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new();

    public TokenIssuer(IReadOnlyList<X509Certificate2> trustedClientCertificates, string audience, int lifetimeSeconds)
    {
        _trustedClientCertificates = trustedClientCertificates;
        _audience = audience;
        LifetimeSeconds = lifetimeSeconds;
    }

    public int LifetimeSeconds { get; }

    /// <summary>
    /// jwt-bearer grant: the assertion must be signed by a trusted client certificate, be meant for
    /// the audience and lie within its lifetime; otherwise null (invalid_grant).
    /// </summary>
    public Grant? GrantForAssertion(string assertion, string clientId)
    {
        try
        {
            var parameters = new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidAudience = _audience,
                IssuerSigningKeys = _trustedClientCertificates.Select(certificate => new X509SecurityKey(certificate))
            };
            var principal = new JwtSecurityTokenHandler().ValidateToken(assertion, parameters, out _);
            var subject = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? principal.FindFirst("sub")?.Value ?? string.Empty;
            return Issue(clientId, subject);
        }
        catch (Exception ex) when (ex is SecurityTokenException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// refresh-token grant: a known refresh token is used up and replaced.
    /// </summary>
    public Grant? GrantForRefreshToken(string refreshToken)
    {
        return _refreshTokens.TryRemove(refreshToken, out var grant) ? Issue(grant.ClientId, grant.Subject) : null;
    }

    public void Revoke(string token)
    {
        _accessTokens.TryRemove(token, out _);
        _refreshTokens.TryRemove(token, out _);
    }

    /// <summary>
    /// The subject of a bearer token the stand-in issued and that has neither expired nor been revoked.
    /// </summary>
    public string? SubjectOfAccessToken(string accessToken)
    {
        return _accessTokens.TryGetValue(accessToken, out var entry) && entry.Expires > DateTime.UtcNow ? entry.Grant.Subject : null;
    }

    public string CreateIdToken(string issuer, string clientId, string subject)
    {
        var now = DateTime.UtcNow;
        var token = new JwtSecurityToken(issuer, clientId, new[] { new Claim("sub", subject) }, now, now.AddSeconds(LifetimeSeconds),
            new SigningCredentials(_signingKey, SecurityAlgorithms.RsaSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    public object PublicJwk()
    {
        var parameters = _signingKey.Rsa.ExportParameters(false);
        return new
        {
            kty = "RSA",
            use = "sig",
            alg = SecurityAlgorithms.RsaSha256,
            kid = _signingKey.KeyId,
            e = Base64UrlEncoder.Encode(parameters.Exponent),
            n = Base64UrlEncoder.Encode(parameters.Modulus)
        };
    }

    private Grant Issue(string clientId, string subject)
    {
        var grant = new Grant(clientId, subject, NewToken(), NewToken());
        _accessTokens[grant.AccessToken] = (grant, DateTime.UtcNow.AddSeconds(LifetimeSeconds));
        _refreshTokens[grant.RefreshToken] = grant;
        return grant;
    }

    private static string NewToken() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
}
