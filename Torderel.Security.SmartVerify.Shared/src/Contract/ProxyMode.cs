namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// How the HttpClient reaches the servers. HttpClientService uses the first three names, the
/// configuration view the last three; each view name stands for one of the first three.
/// </summary>
public enum ProxyMode
{
    /// <summary>
    /// Direct connection; the value of an HttpClientService that SetProxy has not been called on.
    /// </summary>
    NoProxy,

    /// <summary>
    /// The system's proxy.
    /// </summary>
    SystemProxy,

    /// <summary>
    /// The proxy at the given host and port, with the given credentials.
    /// </summary>
    CustomProxy,

    DefaultCredentials = SystemProxy,

    Custom = NoProxy,

    Other = CustomProxy
}
