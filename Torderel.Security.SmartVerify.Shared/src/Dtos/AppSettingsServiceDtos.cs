namespace Torderel.Security.SmartVerify.Shared.Services.AppSettingsServiceDtos;

/// <summary>
/// The "Logging" section of the app settings.
/// </summary>
public class LoggingOptions
{
    public FileLoggingOptions File { get; set; } = new();
}

public class FileLoggingOptions
{
    /// <summary>
    /// The log file; environment variables are expanded.
    /// </summary>
    public string Path { get; set; } = string.Empty;
}
