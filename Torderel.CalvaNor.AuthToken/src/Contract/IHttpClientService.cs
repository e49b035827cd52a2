using System.Net.Http;
using System.Security;

namespace Torderel.CalvaNor.AuthToken.Contract
{
    /// <summary>
    /// Interface for the http client service.
    /// </summary>
    public interface IHttpClientService
    {
        /// <summary>
        /// Gets the http client.
        /// </summary>
        HttpClient HttpClient { get; }
        /// <summary>
        /// Sets the http client proxy.
        /// </summary>
        void SetProxy(ProxyMode proxyMode, bool bypassProxyOnLocal, string proxyHostname, int proxyPort, string proxyUserName, SecureString proxyUserPassword);
    }
}
