/*
 * Loads and saves the user settings as camel-case JSON and keeps the proxy settings in two forms.
 * The stored form lives inside the deserialized UserSettings and holds the password as Base64 text
 * protected for the current Windows user. The live SecureProxySettings object is what the app
 * reads and edits, and it holds the password as a SecureString. LoadAsync may replace the whole
 * UserSettings object, then copies its proxy fields into the same live ProxySettings instance;
 * SaveAsync goes the other way before serializing. LoggingSettings and SmartCards read through to
 * the current UserSettings, so references taken before LoadAsync may point at objects it has since
 * replaced. I/O and JSON failures are logged and swallowed, leaving the earlier or default values
 * in place.
 */
using System.Collections.Concurrent;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torderel.Security.SmartVerify.Shared.Services;

/// <summary>
/// Keeps the user settings in the file named by UserSettingsServiceOptions.FileName: the proxy
/// settings (the password protected for the current Windows user), the log level and the EBICS
/// passwords saved per card. Until LoadAsync finds a file, the defaults apply.
/// </summary>
public class UserSettingsService : IUserSettingsService
{
    /// <summary>
    /// Camel case gives names such as "proxySettings" and "smartCards", while LoggingSettings stays
    /// "logging" through its attribute. ProxyMode is written as a number because no enum converter
    /// is set. A null LogLevel.Default is left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions jsonSerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly ILogger<UserSettingsService> logger;
    private readonly string fileName;
    /// <summary>
    /// Starts as defaults, so the properties work before any load; LoadAsync may swap in a new
    /// instance.
    /// </summary>
    private UserSettings userSettings = new();

    public UserSettingsService(ILogger<UserSettingsService> logger, IOptions<UserSettingsServiceOptions> options)
    {
        this.logger = logger;
        // Environment variables are expanded once here, so later changes to them do not move the
        // file.
        fileName = Environment.ExpandEnvironmentVariables(options.Value.FileName);
        logger.LogInformation("Constructor");
    }

    /// <summary>
    /// Created once and filled in place by LoadAsync, so every holder of this reference sees the
    /// loaded values.
    /// </summary>
    public SecureProxySettings ProxySettings { get; } = new();

    public LoggingSettings LoggingSettings => userSettings.LoggingSettings;

    public ConcurrentDictionary<string, UserSettingsServiceDtos.SmartCard> SmartCards => userSettings.SmartCards;

    public async Task LoadAsync()
    {
        logger.LogInformation("LoadAsync: {0}", fileName);
        try
        {
            // A missing file keeps the defaults.
            if (File.Exists(fileName))
            {
                await using var fileStream = File.OpenRead(fileName);
                // A file holding only JSON null gives null, which is replaced by defaults here; if
                // deserializing throws, the assignment never happens and the earlier settings
                // stay.
                userSettings = await JsonSerializer.DeserializeAsync<UserSettings>(fileStream, jsonSerializerOptions).ConfigureAwait(false) ?? new UserSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogError("Error (Exception) - {ExMessage} - on loading user settings from: {FileName}", ex.Message, fileName);
        }

        // Runs even when the file is missing or unreadable, so the live settings take whatever
        // userSettings holds, for example the defaults SystemProxy and port 8080.
        var proxySettings = userSettings.ProxySettings;
        ProxySettings.ProxyMode = proxySettings.ProxyMode;
        ProxySettings.BypassOnLocal = proxySettings.BypassOnLocal;
        ProxySettings.Hostname = proxySettings.Hostname;
        ProxySettings.Port = proxySettings.Port;
        ProxySettings.UserName = proxySettings.UserName;
        // A password that does not unprotect, such as one from another Windows user's file,
        // becomes empty instead of failing the load.
        ProxySettings.UserPassword = Unprotect(proxySettings.UserPassword);
        logger.LogInformation("End: {0}", nameof(LoadAsync));
    }

    public async Task SaveAsync()
    {
        logger.LogInformation("SaveAsync: {0}", fileName);
        // Rebuilt on each save so the file only ever holds the protected password; if protection
        // fails, an empty password is written.
        userSettings.ProxySettings = new ProxySettings
        {
            ProxyMode = ProxySettings.ProxyMode,
            BypassOnLocal = ProxySettings.BypassOnLocal,
            Hostname = ProxySettings.Hostname,
            Port = ProxySettings.Port,
            UserName = ProxySettings.UserName,
            UserPassword = Protect(ProxySettings.UserPassword)
        };
        try
        {
            // GetFullPath lets a bare file name resolve against the current directory so
            // GetDirectoryName is not empty; an empty or invalid name throws ArgumentException,
            // which the catch below logs.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName))!);
            // Serialized before the file is opened: the file is also a configuration source that
            // is read again on every change.
            var json = JsonSerializer.SerializeToUtf8Bytes(userSettings, jsonSerializerOptions);
            // Replaces the whole file with the new bytes.
            await File.WriteAllBytesAsync(fileName, json).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            logger.LogError("Error (Exception) - {ExMessage} - on saving user settings to: {FileName}", ex.Message, fileName);
        }

        logger.LogInformation("End: {0}", nameof(SaveAsync));
    }

    /// <summary>
    /// Windows data protection for the current user, Base64; an empty password stays empty.
    /// </summary>
    private string Protect(SecureString password)
    {
        if (password.IsNullOrEmpty())
        {
            return string.Empty;
        }

        try
        {
            // The password is encoded as UTF-8 before protection, so Unprotect must decode with
            // the same encoding.
            return Convert.ToBase64String(password.ToProtectedBytes(DataProtectionScope.CurrentUser, Encoding.UTF8));
        }
        catch (CryptographicException ex)
        {
            logger.LogError("Error (Exception) - {ExMessage} - Protect password was not possible. Empty password is used.", ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Reverses Protect; text that does not unprotect for this user gives an empty password.
    /// </summary>
    private SecureString Unprotect(string protectedPassword)
    {
        // Whitespace-only text, as from a hand-edited file, also counts as no password.
        if (string.IsNullOrWhiteSpace(protectedPassword))
        {
            return new SecureString();
        }

        try
        {
            using var bytes = Convert.FromBase64String(protectedPassword).ToUnprotectedBytes(DataProtectionScope.CurrentUser);
            return bytes.Values.ToSecureString(Encoding.UTF8);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            logger.LogError("Error (Exception) - {ExMessage} - Unprotect password was not possible. Empty password is used.", ex.Message);
            return new SecureString();
        }
    }
}
