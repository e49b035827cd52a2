/*
 * Binds the logging section's file path, which defaults to empty, never null.
 */
namespace Torderel.CalvaNor.AuthToken.Services;

public class LoggingOptions
{
    public FileLoggingOption File { get; set; } = new FileLoggingOption();
}

public class FileLoggingOption
{
    public string Path { get; set; } = string.Empty;
}
