using System.Collections.Concurrent;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;

namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// The settings the user changes in the app, kept in the user settings file.
/// </summary>
public interface IUserSettingsService
{
    SecureProxySettings ProxySettings { get; }

    LoggingSettings LoggingSettings { get; }

    /// <summary>
    /// The saved EBICS passwords by card serial number.
    /// </summary>
    ConcurrentDictionary<string, Services.UserSettingsServiceDtos.SmartCard> SmartCards { get; }

    Task LoadAsync();

    Task SaveAsync();
}
