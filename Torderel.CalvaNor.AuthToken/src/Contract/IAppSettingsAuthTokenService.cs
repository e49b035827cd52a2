using System.Diagnostics;

namespace Torderel.CalvaNor.AuthToken.Contract
{
    /// <summary>
    /// Provides properties for the application settings.
    /// </summary>
    public interface IAppSettingsAuthTokenService
    {
        /// <summary>
        /// Log file directory under the CalvaNorCompact Common Data Folder.
        /// </summary>
        public string LogFileDirectory { get; }
        /// <summary>
        /// Reads the file version information of the application.
        /// </summary>
        FileVersionInfo FileVersionInfo { get; }
    }
}
