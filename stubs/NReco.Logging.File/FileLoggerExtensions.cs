// Stand-in for the package NReco.Logging.File (not served here): a small file logger with the one
// member the app calls, AddFile(IConfiguration). It appends to the file named by "File:Path" of the
// section it is given (environment variables expanded), at the level "LogLevel:Default" of the same
// section, read again for each message so that a changed configuration applies at once.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NReco.Logging.File;

public static class FileLoggerExtensions
{
    public static ILoggingBuilder AddFile(this ILoggingBuilder builder, IConfiguration configuration)
    {
        builder.Services.AddSingleton<ILoggerProvider>(new FileLoggerProvider(configuration));
        return builder;
    }
}

public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly IConfiguration configuration;
    private readonly StreamWriter writer;

    public FileLoggerProvider(IConfiguration configuration)
    {
        this.configuration = configuration;
        var path = Environment.ExpandEnvironmentVariables(configuration["File:Path"] ?? string.Empty);
        writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
        lock (writer)
        {
            writer.Dispose();
        }
    }

    private LogLevel MinLevel => Enum.TryParse<LogLevel>(configuration["LogLevel:Default"], true, out var level) ? level : LogLevel.Information;

    private void Write(string line)
    {
        lock (writer)
        {
            writer.WriteLine(line);
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string categoryName) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= provider.MinLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {logLevel} {categoryName}: {formatter(state, exception)}";
                provider.Write(exception == null ? line : line + Environment.NewLine + exception);
            }
        }
    }
}
