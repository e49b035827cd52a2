using Torderel.CalvaNor.AuthToken.Contract;
using System.Security;


namespace Torderel.CalvaNor.AuthToken.Services
{
    /// <summary>
    /// Data structure for user settings.
    /// </summary>
    public class UserSettingsAuthToken
    {
        /// <summary>
        /// Version of the settings file.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// Proxy settings.
        /// </summary>
        public ProxySettings ProxySettings { get; set; } = new();
    }

    /// <summary>
    /// Data structure for the proxy settings.
    /// </summary>
    public class ProxySettings
    {
        /// <summary>
        /// Proxy configuration to use.
        /// </summary>
        public ProxyMode ProxyMode { get; set; } = ProxyMode.SystemProxy;

        /// <summary>
        /// Flag for ignoring proxy on local network.
        /// </summary>
        public bool BypassOnLocal { get; set; } = false;

        /// <summary>
        /// Custom proxy Hostname.
        /// </summary>
        public string Hostname { get; set; } = string.Empty;

        /// <summary>
        /// Custom proxy Port.
        /// </summary>
        public int Port { get; set; } = 8080;

        /// <summary>
        /// Custom proxy Username.
        /// </summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// Custom proxy base64 encoded User password.
        /// </summary>
        public string UserPassword { get; set; } = string.Empty;
    }

    /// <summary>
    /// Data structure for the secure proxy settings.
    /// </summary>
    public class SecureProxySettings
    {
        /// <summary>
        /// Proxy configuration to use.
        /// </summary>
        public ProxyMode ProxyMode { get; set; } = ProxyMode.SystemProxy;

        /// <summary>
        /// Flag for ignoring proxy on local network.
        /// </summary>
        public bool BypassOnLocal { get; set; } = false;

        /// <summary>
        /// Custom proxy Hostname.
        /// </summary>
        public string Hostname { get; set; } = string.Empty;

        /// <summary>
        /// Custom proxy Port.
        /// </summary>
        public int Port { get; set; } = 8080;

        /// <summary>
        /// Custom proxy Username.
        /// </summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// Custom proxy User password.
        /// </summary>
        public SecureString UserPassword { get; set; } = new();
    }
}
