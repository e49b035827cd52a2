using System;
using System.Net;
using System.Net.Http;
using System.Security;
using Torderel.Security.SmartVerify.Shared.Contract;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.Shared.Services;
/// <summary>
/// This service provides a HttpClient configured with proxy settings and <see cref="SocketsHttpHandler"/>
/// (see property HttpClient).
/// To apply new settings use method SetProxy to configure the proxy settings and afterwards
/// get the new HttpClient via property HttpClient.
/// (see https://aka.ms/httpclient-guidelines for reference).
/// </summary>
public class HttpClientService : IHttpClientService {
  /// <summary>
  /// Holds the proxy settings last passed to SetProxy; every new client is built from these fields.
  /// </summary>
  private readonly ILogger<HttpClientService> logger;
  private bool bypassOnLocal;
  private string hostname;
  private HttpClient httpClient;
  private SocketsHttpHandler httpHandler;
  private bool isDisposed;
  private int port;
  private ProxyMode proxyMode;
  private string userName;
  private SecureString userPassword;

  public HttpClientService(ILogger<HttpClientService> logger) {
    this.logger = logger;

    this.logger.LogInformation("Constructor");
  }

  public void Dispose() {
    logger.LogInformation("Dispose");

    Dispose(disposing: true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Gets the <see cref="HttpClient"/>.
  /// </summary>
  /// <remarks>If the client is not configured then the httpclient is configured to use direct connection (<see cref="ProxyMode.NoProxy"/>).
  /// Note that the HttpClient will be disposed if the method <see cref="SetProxy"/> is called after getting the HttpClient.
  /// So getting a new HttpClient from this property is recommended.</remarks>
  public HttpClient HttpClient {
    get {
      // Only the lazy creation is locked; SetProxy rebuilds without the lock.
      lock (this) {
        if (httpClient == null) {
          UpdateHttpClient();
        }
      }

      // Read outside the lock, so a caller may get a client that a concurrent SetProxy is about to
      // dispose.
      return httpClient;
    }
  }

  /// <summary>
  /// https://aka.ms/httpclient-guidelines (Avoid changing DefaultProxy or the proxy settings in HttpClientHandler after instantiation).
  /// This method disposes the (still) used <see cref="HttpClient"/>, so the new HttpClient has to be retrieved
  /// (with property HttpClient) after
  /// called this method.
  /// </summary>
  public void SetProxy(ProxyMode otherProxyMode,
    bool bypassProxyOnLocal,
    string proxyHostname,
    int proxyPort,
    string proxyUserName,
    SecureString proxyUserPassword) {
    logger.LogInformation(
      "{0}, ProxyMode: {1} BypassOnLocal: {2} ProxyHostname: {3}:{4} WithCredentials: {5}",
      nameof(SetProxy),
      otherProxyMode,
      bypassProxyOnLocal,
      proxyHostname,
      proxyPort,
      !string.IsNullOrWhiteSpace(proxyUserName));
    // Settings are stored first because UpdateHttpClient reads them from the fields, not from
    // parameters.
    proxyMode = otherProxyMode;
    bypassOnLocal = bypassProxyOnLocal;
    hostname = proxyHostname;
    port = proxyPort;
    userName = proxyUserName;
    userPassword = proxyUserPassword;

    // Rebuilds at once, disposing the client earlier callers may still hold, since proxy settings
    // must not change on a live handler.
    UpdateHttpClient();

    logger.LogInformation("End {0}", nameof(SetProxy));
  }

  protected virtual void Dispose(bool disposing) {
    if (disposing && !isDisposed) {
      // dispose managed state (managed objects)
      httpClient?.Dispose();
      httpHandler?.Dispose();

      isDisposed = true;
    }
  }

  private HttpClient UpdateHttpClient() {
    logger.LogInformation("{0}, ProxyMode: {1}", nameof(UpdateHttpClient), proxyMode);
    // The old client and handler are released before new ones exist; a failure below leaves both
    // fields pointing at disposed objects.
    httpClient?.Dispose();
    httpHandler?.Dispose();

    // Caps only connection setup at 100 seconds; request timeouts remain the HttpClient defaults.
    var connectTimeout = TimeSpan.FromSeconds(value: 100);

    switch (proxyMode) {
      case ProxyMode.NoProxy:
        httpHandler = new SocketsHttpHandler { UseProxy = false, ConnectTimeout = connectTimeout };
        httpClient = new HttpClient(httpHandler);
        break;
      case ProxyMode.SystemProxy:
        // UseProxy with no Proxy set makes the handler use the system default proxy.
        httpHandler = new SocketsHttpHandler { UseProxy = true, ConnectTimeout = connectTimeout };
        httpClient = new HttpClient(httpHandler);
        break;
      case ProxyMode.CustomProxy:

        httpHandler = new SocketsHttpHandler { UseProxy = true, ConnectTimeout = connectTimeout };

        // Address is built as "host:port", e.g. "proxy.local" and 8080 give "proxy.local:8080";
        // the second argument skips the proxy for local addresses.
        var proxy = new WebProxy($"{hostname}:{port}", bypassOnLocal);

        // Credentials are attached only when a user name is given; a password alone is ignored.
        if (!string.IsNullOrWhiteSpace(userName)) {
          proxy.Credentials = new NetworkCredential(userName, userPassword);
        }

        httpHandler.Proxy = proxy;
        httpClient = new HttpClient(httpHandler);
        break;
      default:
        // Throwing here leaves no client, so the next HttpClient get retries with the same
        // settings.
        throw new ArgumentOutOfRangeException(nameof(proxyMode), proxyMode, "Undefined enum value");
    }

    logger.LogInformation("End: {0}", nameof(UpdateHttpClient));
    return httpClient;
  }
}
