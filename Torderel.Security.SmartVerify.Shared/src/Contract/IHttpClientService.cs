using System.Security;

namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// Hands out the HttpClient built for the proxy settings last given to SetProxy.
/// </summary>
public interface IHttpClientService : IDisposable
{
    HttpClient HttpClient { get; }

    void SetProxy(ProxyMode otherProxyMode, bool bypassProxyOnLocal, string proxyHostname, int proxyPort, string proxyUserName, SecureString proxyUserPassword);
}
