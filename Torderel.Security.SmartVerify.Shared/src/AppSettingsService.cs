/*
 * Provides the directory of the configured log file and the version info of the executing
 * assembly, each computed on first property access by a Lazy delegate the constructor sets up.
 * Disposal only sets a flag and releases nothing.
 */
using System.Diagnostics;
using System.Reflection;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services;
using Torderel.Security.SmartVerify.Shared.Services.AppSettingsServiceDtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;


namespace Torderel.Security.SmartVerify.Shared.Services;

public class AppSettingsService : IAppSettingsService
{
    private readonly ILogger<AppSettingsService> logger;

    private Lazy<FileVersionInfo> fileVersionInfoLazy;

    private bool isDisposed;
    public AppSettingsService(ILogger<AppSettingsService> logger
        , IOptions<LoggingOptions> loggingOptions
       )
    {
        this.logger = logger;
        logger.LogInformation("Constructor");
        InitLogFileDirectory(loggingOptions);
        InitFileVersionInfo();

    }
    private Lazy<string> logFileDirectoryLazy;
    public string LogFileDirectory => logFileDirectoryLazy.Value;



    public FileVersionInfo FileVersionInfo => fileVersionInfoLazy.Value;


    public void Dispose()
    {
        logger.LogInformation(nameof(Dispose));
        // isDisposed nicht abfragen, Methode des Interface wird immer gerufen!
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only the explicit Dispose path does anything, and the flag makes repeated calls no-ops.
        if (!disposing) return;
        if (isDisposed) return;
        isDisposed = true;
    }

    private void InitLogFileDirectory(IOptions<LoggingOptions> loggingOptions)
    {
        try
        {
            // The delegate runs on the first read of LogFileDirectory, so the options are read
            // then rather than at construction. An error in it surfaces at that read, not in this
            // catch.
            logFileDirectoryLazy = new Lazy<string>(() =>
            {
                string logFileDirectory = string.Empty;
                string logFilePath = loggingOptions.Value.File.Path;
                if (!string.IsNullOrWhiteSpace(logFilePath))
                {
                    // Environment variables are expanded before the directory is taken, so
                    // %TEMP%\app.log yields the expanded temp folder. A blank path leaves the
                    // empty string.
                    logFileDirectory = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(logFilePath))!;
                }
                return logFileDirectory;
            });

        }
        catch (Exception ex)
        {
            logger.LogError("Error (Exception) - {ExMessage} - in InitLogFileDirectory", ex.Message);
        }

    }

    private void InitFileVersionInfo()
    {
        try
        {
            fileVersionInfoLazy = new Lazy<FileVersionInfo>(() =>
            {
                // This reads the version resource of the file that the assembly holding this class
                // was loaded from.
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            });
        }
        catch (Exception ex)
        {
            logger.LogError("Error (Exception) - {ExMessage} - in InitFileVersionInfo", ex.Message);
        }
    }
}
