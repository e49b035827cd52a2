using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TmsServer;

/// <summary>
/// Builds the stand-in TMS server: the OpenID Connect endpoints below, bound to the addresses of
/// the "Urls" setting (127.0.0.1 only).
/// </summary>
public static class TmsServerApp
{
    public const string JwtBearerGrantType = "urn:ietf:params:oauth:grant-type:jwt-bearer";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        var settings = builder.Configuration.GetSection("TmsServer");
        var trusted = settings.GetSection("TrustedClientCertificates").Get<string[]>() ?? Array.Empty<string>();
        builder.Services.AddSingleton(new TokenIssuer(
            trusted.Select(path => X509Certificate2.CreateFromPem(File.ReadAllText(path))).ToList(),
            settings["Audience"] ?? "datapower",
            settings.GetValue("TokenLifetimeSeconds", 3600)));
        builder.Services.AddSingleton(new TransactionStore(Path.Combine(AppContext.BaseDirectory, settings["TransactionsFile"] ?? "transactions.json")));

        var app = builder.Build();

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["jwks_uri"] = issuer + ".well-known/jwks",
                ["token_endpoint"] = issuer + "connect/token",
                ["revocation_endpoint"] = issuer + "connect/revocation"
            });
        });

        app.MapGet("/.well-known/jwks", (TokenIssuer issuer) => Results.Json(new { keys = new[] { issuer.PublicJwk() } }));

        app.MapPost("/connect/token", async (HttpRequest request, TokenIssuer issuer) =>
        {
            var form = await request.ReadFormAsync();
            var clientId = ClientId(request) ?? form["client_id"].ToString();
            TokenIssuer.Grant? grant = form["grant_type"].ToString() switch
            {
                JwtBearerGrantType => issuer.GrantForAssertion(form["assertion"].ToString(), clientId),
                "refresh_token" => issuer.GrantForRefreshToken(form["refresh_token"].ToString()),
                _ => null
            };
            if (grant == null)
            {
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
            }
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = grant.AccessToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = issuer.LifetimeSeconds,
                ["refresh_token"] = grant.RefreshToken,
                ["id_token"] = issuer.CreateIdToken(Issuer(request), grant.ClientId, grant.Subject),
                ["scope"] = form["scope"].ToString()
            });
        });

        app.MapPost("/connect/revocation", async (HttpRequest request, TokenIssuer issuer) =>
        {
            var form = await request.ReadFormAsync();
            issuer.Revoke(form["token"].ToString());
            return Results.Ok();
        });

        TransactionStore.MapEndpoints(app);

        return app;
    }

    /// <summary>
    /// The issuer is the address the client used, with a trailing slash as Uri.ToString() writes it.
    /// </summary>
    private static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}/";

    /// <summary>
    /// The client id from a Basic authorization header, the client credential style of the token services.
    /// </summary>
    private static string? ClientId(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
        return Uri.UnescapeDataString(credentials.Split(':')[0]);
    }
}
