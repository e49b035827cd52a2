/*
 * Resolves two values on demand: the directory of the configured log file and the version resource
 * of the running assembly. The constructor builds both as lazy values, so nothing is read from the
 * options, the environment or the disk until the matching property is first read. Each value is
 * then computed once and reused. Dispose only logs and records that it ran; it releases no other
 * state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Torderel.CalvaNor.AuthToken.Contract;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torderel.CalvaNor.AuthToken.Services
{
    public class AppSettingsAuthTokenService :
        IAppSettingsAuthTokenService, IDisposable
    {
        private readonly ILogger<AppSettingsAuthTokenService> _logger;

        //ctor
        public AppSettingsAuthTokenService(ILogger<AppSettingsAuthTokenService> logger, IOptions<LoggingOptions> loggingOptions)
        {
            _logger = logger;
            _logger.LogInformation("Constructor");

            // Both initializers must run here, because the properties dereference the lazy fields
            // without a null check.
            InitLogFileDirectory(loggingOptions);
            InitFileVersionInfo();
        }

        Lazy<string>? _logFileDirectoryLazy;
        public string? LogFileDirectory
        {
            get { return _logFileDirectoryLazy!.Value; }
        }

        Lazy<FileVersionInfo>? _fileVersionInfoLazy;
        public FileVersionInfo FileVersionInfo
        {
            get { return _fileVersionInfoLazy!.Value; }
        }

        bool _isDisposed;

        #region Disposable

        public void Dispose()
        {
            _logger.LogInformation("Dispose");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_isDisposed)
            {
                _isDisposed = true;
            }
        }

        #endregion

        void InitLogFileDirectory(IOptions<LoggingOptions> loggingOptions)
        {
            try
            {
                _logFileDirectoryLazy = new Lazy<string>(() =>
                {
                    // A blank or whitespace path leaves this empty string as the result.
                    var sDir = string.Empty;
                    var logPathFile = loggingOptions.Value.File.Path;
                    if (!string.IsNullOrWhiteSpace(logPathFile))
                    {
                        // Variables are expanded before the directory is taken, so
                        // "C:\logs\auth.log" gives "C:\logs" and "%TEMP%\auth.log" gives the
                        // expanded temp folder.
                        sDir = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(logPathFile));
                    }
                    return sDir!;
                });
            }
            catch (Exception e)
            {
                _logger.LogError("Error (Exception) - " + e.Message + "in InitLogFileDirectory");
            }
        }

        void InitFileVersionInfo()
        {
            try
            {
                _fileVersionInfoLazy = new Lazy<FileVersionInfo>(() =>
                {
                    // Reads the version resource of the file the executing assembly was loaded
                    // from, on first access only.
                    return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                });
            }
            catch (Exception e)
            {
                _logger.LogError("Error (Exception) - " + e.Message + "in InitFileVersionInfo");
            }
        }
    }
}
