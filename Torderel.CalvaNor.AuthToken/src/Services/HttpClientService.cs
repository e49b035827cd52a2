/*
 * Builds and owns one HttpClient whose SocketsHttpHandler is set up from a proxy mode and optional
 * custom proxy data. SetProxy stores the settings and rebuilds the client at once, while the
 * HttpClient getter builds it lazily on first read; both paths go through UpdateHttpClient, which
 * disposes the previous client and handler before creating new ones. The proxy mode must hold a
 * defined value before the first read, because the field starts as Undefined and UpdateHttpClient
 * throws for it. Dispose releases the current client and handler.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Security;
using Torderel.CalvaNor.AuthToken.Contract;

namespace Torderel.CalvaNor.AuthToken.Services
{
    /// <summary>
    /// Supports http client access.
    /// </summary>
    public class HttpClientService : IHttpClientService, IDisposable
    {
        private readonly ILogger<HttpClientService> _logger;
        /// <summary>
        /// Starts as Undefined, the enum's zero value, until SetProxy runs.
        /// </summary>
        private ProxyMode _proxyMode;
        private bool _bypassOnLocal;
        private string _hostname;
        private string _userName;
        private SecureString? _userPassword;
        private int _port;
        private bool _isDisposed;
        /// <summary>
        /// Handler and client are replaced together by UpdateHttpClient, and the client is built on
        /// this handler.
        /// </summary>
        private SocketsHttpHandler? _httpHandler;
        private HttpClient? _httpClient;

        /// <summary>
        /// Constructor of the <see cref="HttpClientService"/> class.
        /// </summary>
        /// <param name="logger">logger</param>
        public HttpClientService(ILogger<HttpClientService> logger)
        {
            _logger = logger;
            _logger.LogInformation("Constructor");
        }

        /// <summary>
        /// Gets the http client.
        /// </summary>
        public HttpClient HttpClient
        {
            get
            {
                // Locks on the instance so concurrent first reads create a single client; the
                // reference is returned after the lock is released.
                lock(this)
                {
                    if (_httpClient == null)
                    {
                        UpdateHttpClient();
                    }
                }
                return _httpClient!;
            }
        }

        /// <summary>
        /// Sets the http client proxy.
        /// </summary>
        public void SetProxy(ProxyMode otherProxyMode, bool bypassProxyOnLocal, string proxyHostname, int proxyPort, string proxyUserName, SecureString proxyUserPassword)
        {
            // Logs whether credentials are present, not the user name or the password.
            _logger.LogInformation("{0}, ProxyMode: {1} BypassOnLocal: {2} ProxyHostname: {3}:{4} WithCredentials: {5}",
                nameof(SetProxy), otherProxyMode, bypassProxyOnLocal, proxyHostname, proxyPort, !string.IsNullOrWhiteSpace(proxyUserName));
            _proxyMode = otherProxyMode;
            _bypassOnLocal = bypassProxyOnLocal;
            _hostname      = proxyHostname;
            _port          = proxyPort;
            _userName      = proxyUserName;
            _userPassword  = proxyUserPassword;
            // Rebuilds immediately so the new proxy takes effect; an HttpClient reference taken
            // earlier now points to a disposed instance.
            UpdateHttpClient();
            _logger.LogInformation("End {0}", nameof(SetProxy));
        }

        /// <summary>
        /// Disposable pattern.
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
        protected virtual void Dispose([SuppressMessage("", "RCS1175", Justification = "IOC false positiv")] bool disposing)
        {
            // The flag turns repeated Dispose calls into no-ops; with disposing false nothing is
            // released, and the class has no finalizer that would pass false.
            if (disposing && !_isDisposed)
            {
                // Dispose managed resources.
                _httpClient?.Dispose();
                _httpHandler?.Dispose();
                // Note disposing has been done.
                _isDisposed = true;
            }
        }

        private HttpClient UpdateHttpClient()
        {
            _logger.LogInformation("{0}, ProxyMode: {0}", nameof(UpdateHttpClient), _proxyMode);
            // Disposes the old pair first; the switch below creates the replacements.
            _httpClient?.Dispose();
            _httpHandler?.Dispose();

            // Limits only how long establishing a connection may take, not the whole request.
            TimeSpan connectTimeout = TimeSpan.FromSeconds(100);

            switch (_proxyMode)
            {
                case ProxyMode.NoProxy:
                    _httpHandler = new SocketsHttpHandler()
                    {
                        UseProxy = false, ConnectTimeout = connectTimeout
                    };
                    break;

                // UseProxy without an explicit Proxy makes the handler fall back to the system
                // default proxy.
                case ProxyMode.SystemProxy:
                    _httpHandler = new SocketsHttpHandler()
                    {
                        UseProxy = true, ConnectTimeout = connectTimeout
                    };
                    break;

                case ProxyMode.CustomProxy:
                    _httpHandler = new SocketsHttpHandler()
                    {
                        UseProxy = true, ConnectTimeout = connectTimeout
                    };
                    // The address is built as host:port, so Hostname "host" with Port 8080 gives
                    // "host:8080"; bypassOnLocal skips the proxy for local addresses.
                    var proxy = new WebProxy($"{_hostname}:{_port}", _bypassOnLocal);
                    // Credentials are attached only for a non-blank user name, and the password
                    // passed with them may be null.
                    if (!string.IsNullOrWhiteSpace(_userName))
                    {
                        proxy.Credentials = new NetworkCredential(_userName, _userPassword);
                    }
                    _httpHandler.Proxy = proxy;
                    break;

                // Undefined, or any value outside the enum, throws ArgumentOutOfRangeException
                // after the previous client and handler were already disposed.
                default:
                    throw new ArgumentOutOfRangeException(nameof(_proxyMode), _proxyMode, "Undefined enum value");
            }

            _httpClient = new HttpClient(_httpHandler);

            _logger.LogInformation("End: {0}", nameof(UpdateHttpClient));
            return _httpClient;
        }
    }
}
