/*
 * Runs the token client against an in-process token server. A fresh self-signed certificate is
 * written as PEM and given to the server as its configured trusted client certificate, the server
 * listens on a loopback port the system picks, and the client services are built by hand against
 * that address. The first test checks that a trusted certificate gets a token the server's issuer
 * recognises, that a second call gets a different token, and that an untrusted certificate gets
 * the error name back. The second test checks that an authority nobody answers for yields an empty
 * string.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Torderel.CalvaNor.AuthToken.Contract;
using Torderel.CalvaNor.AuthToken.Services;
using Torderel.CalvaNor.Cryptography;

namespace Security.Tests.AuthToken;

/// <summary>
/// Tests in the same xUnit collection never run in parallel with each other, so this class does not
/// overlap other classes that share this collection name.
/// </summary>
[Collection("StageFile")]
public class AuthenticationTokenServiceTests
{
    [Fact]
    public async Task UpdateToken_HandsOnTheStandInsAccessToken_AndInvalidGrantForAnUntrustedCertificate()
    {
        using var trusted = CreateCertificate("CN=trusted");
        using var untrusted = CreateCertificate("CN=untrusted");
        var pemFile = Path.GetTempFileName();
        File.WriteAllText(pemFile, trusted.ExportCertificatePem());
        // Port 0 lets the system choose a free port, and the configuration key binds the PEM path
        // as the first entry of the trusted list.
        await using var server = TmsServer.TmsServerApp.Create(["--urls", "http://127.0.0.1:0", "--TmsServer:TrustedClientCertificates:0=" + pemFile]);
        await server.StartAsync();
        try
        {
            // Urls.Single reads the one address actually bound once the server has started, which
            // is why the services are created only after StartAsync.
            var (tokenService, tmsRestApiService) = CreateServices(server.Urls.Single());
            var issuer = server.Services.GetRequiredService<TmsServer.TokenIssuer>();

            tokenService.SetCertificate(trusted);
            var token = await tmsRestApiService.UpdateTokenAsync(SilentMode.Default);
            Assert.NotNull(issuer.SubjectOfAccessToken(token));
            // The second call takes the refresh token.
            var refreshed = await tmsRestApiService.UpdateTokenAsync(SilentMode.Default);
            Assert.NotEqual(token, refreshed);
            Assert.NotNull(issuer.SubjectOfAccessToken(refreshed));

            // The same service instances are reused, so only the certificate changes between the
            // trusted calls and the untrusted call.
            tokenService.SetCertificate(untrusted);
            // Failure comes back as the error's name in place of a token, not as an exception.
            Assert.Equal(nameof(TmsApiError.InvalidGrant), await tmsRestApiService.UpdateTokenAsync(SilentMode.Default));
        }
        finally
        {
            File.Delete(pemFile);
        }
    }

    [Fact]
    public async Task UpdateToken_GivesAnEmptyString_WhenTheAuthorityCannotBeReached()
    {
        // Binding to port 0 and stopping again yields a port that most likely has no listener, so
        // the connection attempt is refused.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var certificate = CreateCertificate("CN=trusted");
        var (tokenService, tmsRestApiService) = CreateServices("http://127.0.0.1:" + port);

        tokenService.SetCertificate(certificate);
        Assert.Equal(string.Empty, await tmsRestApiService.UpdateTokenAsync(SilentMode.Default));
    }

    /// <summary>
    /// Both services share one HttpClientService, loggers are null loggers and logging options are
    /// defaults, so only the authority varies between tests.
    /// </summary>
    private static (AuthenticationTokenService, TmsRestApiService) CreateServices(string authority)
    {
        var httpClientService = new HttpClientService(NullLogger<HttpClientService>.Instance);
        var tokenService = new AuthenticationTokenService(NullLogger<AuthenticationTokenService>.Instance, httpClientService,
            new AppSettingsAuthTokenService(NullLogger<AppSettingsAuthTokenService>.Instance, Options.Create(new LoggingOptions())),
            new UserSettingsAuthTokenService(NullLogger<UserSettingsAuthTokenService>.Instance),
            Options.Create(new AuthenticationTokenServiceOptions { Authority = authority }));
        return (tokenService, new TmsRestApiService(NullLogger<TmsRestApiService>.Instance, tokenService, httpClientService));
    }

    /// <summary>
    /// Validity runs from a day back to a day ahead, so the certificate counts as current at the
    /// time the test runs.
    /// </summary>
    private static X509Certificate2 CreateCertificate(string subject)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }
}
