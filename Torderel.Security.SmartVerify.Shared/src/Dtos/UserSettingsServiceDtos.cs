using System.Collections.Concurrent;
using System.Security;
using System.Text.Json.Serialization;
using Torderel.Security.SmartVerify.Shared.Contract;

namespace Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;

/// <summary>
/// The "UserSettingsServiceOptions" section of the app settings.
/// </summary>
public class UserSettingsServiceOptions
{
    /// <summary>
    /// The user settings file; environment variables are expanded.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
}

/// <summary>
/// The user settings file. It is also read as configuration, so "logging" sets the log level (Logging:LogLevel:Default).
/// </summary>
public class UserSettings
{
    public ProxySettings ProxySettings { get; set; } = new();

    [JsonPropertyName("logging")]
    public LoggingSettings LoggingSettings { get; set; } = new();

    public ConcurrentDictionary<string, SmartCard> SmartCards { get; set; } = new();
}

/// <summary>
/// The proxy settings as stored: the password protected for the current Windows user, Base64.
/// </summary>
public class ProxySettings
{
    public ProxyMode ProxyMode { get; set; } = ProxyMode.SystemProxy;

    public bool BypassOnLocal { get; set; }

    public string Hostname { get; set; } = string.Empty;

    public int Port { get; set; } = 8080;

    public string UserName { get; set; } = string.Empty;

    public string UserPassword { get; set; } = string.Empty;
}

/// <summary>
/// The proxy settings as the app uses them.
/// </summary>
public class SecureProxySettings
{
    public ProxyMode ProxyMode { get; set; } = ProxyMode.SystemProxy;

    public bool BypassOnLocal { get; set; }

    public string Hostname { get; set; } = string.Empty;

    public int Port { get; set; } = 8080;

    public string UserName { get; set; } = string.Empty;

    public SecureString UserPassword { get; set; } = new();
}

public class LoggingSettings
{
    public LogLevelSettings LogLevel { get; set; } = new();
}

public class LogLevelSettings
{
    /// <summary>
    /// The default log level by name ("Information", "Warning"); it starts as the level the app ships with.
    /// </summary>
    public string? Default { get; set; } = "Information";
}

/// <summary>
/// A card by its serial number, with the EBICS passwords saved for it.
/// </summary>
public class SmartCard
{
    public string SerialNumber { get; set; } = string.Empty;

    public Passwords Passwords { get; set; } = new();
}

public class Passwords
{
    public List<EbicsPassword> EbicsPasswords { get; set; } = new();
}

/// <summary>
/// An EBICS password encrypted by the card (CMS, Base64).
/// </summary>
public class EbicsPassword
{
    public string EbicsId { get; set; } = string.Empty;

    public string EbicsName { get; set; } = string.Empty;

    public string EncryptedPassword { get; set; } = string.Empty;
}
