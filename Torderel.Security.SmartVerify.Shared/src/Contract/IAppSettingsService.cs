using System.Diagnostics;

namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// Settings of the installation: where the log file goes and the version of this library.
/// </summary>
public interface IAppSettingsService : IDisposable
{
    string LogFileDirectory { get; }

    FileVersionInfo FileVersionInfo { get; }
}
