namespace Torderel.Security.SmartVerify.App.ViewModels
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Security;
    using System.Threading.Tasks;
    using Common;
    using Torderel.Security.SmartVerify.App.ViewModels.Commands;
    using Torderel.Security.SmartVerify.App.ViewModels.Contract;
    using Torderel.Security.SmartVerify.Shared.Contract;
    using Torderel.CalvaNor.Foundation.Extensions;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// The 'ViewModel' class is optimized to facilitate data bindings in the view.
    /// It provides public properties and commands that the view needs for display purposes.
    /// Strongly-typed views can access the specific methods and properties they need,
    /// regardless of the specific descendant type of the IBindableBase object passed for binding.
    /// ("Model-View-ViewModel Pattern with XAML-based framework" by Microsoft, 2017)
    /// See: https://docs.microsoft.com/en-us/dotnet/uwp/enterprise/model-view-viewmodel
    /// </summary>
    /// <summary>"Implementation of the ViewModel part of the MVVM pattern. (type=Class)"</summary>
    /// <stereotype>viewmodels</stereotype>
    public class ConfigurationViewModel : BindableBase, IConfigurationViewModel
    {
        /// <summary> _logger. (type=Logger)</summary>
        private readonly ILogger<ConfigurationViewModel> _logger;

        /// <summary>_appSettingsService. (type=IAppSettingsService)</summary>
        private readonly IAppSettingsService _appSettingsService;

        /// <summary>_userSettingsService. (type=IUserSettingsService)</summary>
        private readonly IUserSettingsService _userSettingsService;

        /// <summary>_httpClientService. (type=IHttpClient)</summary>
        private readonly IHttpClientService _httpClientService;

        /// <summary> _isDisposed. (type=Boolean)</summary>
        private bool _isDisposed;

        /// <summary> _proxyHostname. (type=String)</summary>
        private string _proxyHostname;

        /// <summary> _proxyUserName. (type=String)</summary>
        private string _proxyUserName;

        /// <summary> _proxyPassword. (type=SecureString)</summary>
        private SecureString _proxyPassword;

        /// <summary> _bypassOnLocal. (type=Boolean)</summary>
        private bool _bypassOnLocal;

        /// <summary> _proxyPort. (type=String)</summary>
        private string _proxyPort;

        /// <summary> _error. (type=String)</summary>
        private string? _error;

        /// <summary> _portError. (type=String)</summary>
        private string? _portError;

        /// <summary> _hostnameError. (type=String)</summary>
        private string? _hostnameError;

        /// <summary> _isLoggingEnabled. (type=Nullable-Boolean)</summary>
        private bool? _isLoggingEnabled;

        /// <summary> _proxyMode. (type=ProxyMode)</summary>
        private ProxyMode _proxyMode;

        /// <summary>"CONSTRUCTOR: Parameterless constructor (.ctor)."</summary>
        /// <stereotype>viewmodel-constructor</stereotype>
        public ConfigurationViewModel()
        {
            // Design-time instance: these values only feed the designer and are never saved,
            // because no settings service exists here to commit them.
            ProxyMode = ProxyMode.Custom;
            IsLoggingEnabled = true;
            ProxyUserName = "Mustermann";
            ProxyPassword = new System.Security.SecureString();
            ProxyHostname = "192.168.1.1";
            ProxyPort = "8080";
            CompleteVersionNumber = "1.2.3.4";
        }

        /// <summary>"CONSTRUCTOR: Parameterized constructor (.ctor)."</summary>
        /// <param name="logger">The logger.</param>
        /// <param name="appSettingsService">The app settings service.</param>
        /// <param name="userSettingsService">The user settings service.</param>
        /// <param name="httpClientService">The httpClient service.</param>
        /// <param name="commandFactory">The command factory.</param>
        /// <stereotype>viewmodel-constructor</stereotype>
        public ConfigurationViewModel(
            ILogger<ConfigurationViewModel> logger,
            IAppSettingsService appSettingsService,
            IUserSettingsService userSettingsService,
            IHttpClientService httpClientService,
            ICommandFactory commandFactory)
        {
            _logger = logger;
            _appSettingsService = appSettingsService;
            _userSettingsService = userSettingsService;
            _httpClientService = httpClientService;

            _logger.LogInformation("Constructor");
            NavigateToLoggingDirectory = commandFactory.CreateAsyncCommand(ExecuteNavigateToLoggingPath);
            CompleteVersionNumber = GetCompleteVersionNumber();
            LoggingDirectory = GetLoggingDirectory();

            // Loading writes the backing fields directly, so no setter runs; nothing is saved back
            // and no validation error is raised while the page opens.
            FetchProxyStateFromUserSettingsService();
            // The logging switch is read after the proxy state; either order works, since both
            // only fill backing fields.
            FetchLoggingStateFromUserSettingsService();
        }

        /// <summary>
        /// Gets the navigate to logging directory.
        /// </summary>
        /// <value>
        /// The navigate to logging directory.
        /// </value>
        public IAsyncCommand NavigateToLoggingDirectory { get; }

        /// <summary>
        /// Gets the logging path.
        /// </summary>
        /// <value>
        /// The logging path.
        /// </value>
        public string LoggingDirectory { get; }

        /// <summary>
        /// Gets or sets the is logging enabled.
        /// </summary>
        /// <value>
        /// The is logging enabled.
        /// </value>
        public bool? IsLoggingEnabled
        {
            get => _isLoggingEnabled;

            set
            {
                // The save runs only on a real change, so a binding that re-sends the same value
                // writes nothing.
                if (!Equals(_isLoggingEnabled, value))
                {
                    SetProperty(ref _isLoggingEnabled, value);
                    // Fire-and-forget: the setter cannot await, so a failed save is not seen here
                    // and the property keeps its new value.
                    _ = SaveLoggingSettings();
                }
            }
        }

        /// <summary>
        /// Gets or sets the proxy mode.
        /// </summary>
        /// <value>
        /// The proxy mode.
        /// </value>
        public ProxyMode ProxyMode
        {
            get => _proxyMode;

            set
            {
                if (!Equals(_proxyMode, value))
                {
                    SetProperty(ref _proxyMode, value);
                    // Switching mode re-commits the current fields, so the proxy on the HTTP
                    // client follows the mode at once.
                    _ = SaveOnlyValidProxySettings();
                }
            }
        }

        /// <summary>
        /// Gets or sets the proxy hostname.
        /// </summary>
        /// <value>
        /// The proxy hostname.
        /// </value>
        public string ProxyHostname
        {
            get => _proxyHostname;

            set
            {
                // Validation runs before the equality check, so the error is refreshed even when
                // the same text is set again.
                HostnameError = ValidateProxyHostname(value);
                if (!Equals(_proxyHostname, value))
                {
                    SetProperty(ref _proxyHostname, value);
                    _ = SaveOnlyValidProxySettings();
                }
            }
        }

        /// <summary>
        /// Gets or sets the proxy port.
        /// </summary>
        /// <value>
        /// The proxy port.
        /// </value>
        public string ProxyPort
        {
            get => _proxyPort;

            set
            {
                // The error is set before the value, so SaveOnlyValidProxySettings already sees
                // the verdict for the new port.
                PortError = ValidateProxyPort(value);
                if (!Equals(_proxyPort, value))
                {
                    SetProperty(ref _proxyPort, value);
                    _ = SaveOnlyValidProxySettings();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [bypass on local].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [bypass on local]; otherwise, <c>false</c>.
        /// </value>
        public bool BypassOnLocal
        {
            get => _bypassOnLocal;

            set
            {
                if (!Equals(_bypassOnLocal, value))
                {
                    SetProperty(ref _bypassOnLocal, value);
                    _ = SaveOnlyValidProxySettings();
                }
            }
        }

        /// <summary>
        /// Gets or sets the proxy username.
        /// </summary>
        /// <value>
        /// The proxy username.
        /// </value>
        public string ProxyUserName
        {
            get => _proxyUserName;

            set
            {
                if (!Equals(_proxyUserName, value))
                {
                    SetProperty(ref _proxyUserName, value);
                    _ = SaveOnlyValidProxySettings();
                }
            }
        }

        /// <summary>
        /// Gets or sets the proxy password.
        /// </summary>
        /// <value>
        /// The proxy password.
        /// </value>
        public SecureString ProxyPassword
        {
            get => _proxyPassword;

            set
            {
                // SecureString has no value equality of its own, so the comparison goes through
                // IsEqualTo rather than Equals.
                if (!_proxyPassword.IsEqualTo(value))
                {
                    SetProperty(ref _proxyPassword, value);
                    _ = SaveOnlyValidProxySettings();
                }
            }
        }

        /// <summary>
        /// Gets the complete version number.
        /// </summary>
        /// <value>
        /// The complete version number.
        /// </value>
        public string CompleteVersionNumber { get; }

        /// <summary>
        /// Gets the error.
        /// </summary>
        /// <value>
        /// The error.
        /// </value>
        public string? Error
        {
            get => _error;
            private set => SetProperty(ref _error, value);
        }

        /// <summary>
        /// Gets the port error.
        /// </summary>
        /// <value>
        /// The port error.
        /// </value>
        public string? PortError
        {
            get => _portError;
            private set => SetProperty(ref _portError, value);
        }

        /// <summary>
        /// Gets the hostname error.
        /// </summary>
        /// <value>
        /// The hostname error.
        /// </value>
        public string? HostnameError
        {
            get => _hostnameError;
            private set => SetProperty(ref _hostnameError, value);
        }

        /// <summary>"Implements the validation of the.NET Framework IDataErrorInfo interface. (type=XYZType)"</summary>
        /// <param name="columnName">The column name.</param>
        /// <stereotype>accessors-get</stereotype>
        /// <returns>The result of checking the given column name.</returns>
        public string? this[string columnName]
        {
            get
            {
                // Only hostname and port are validated; any other bound column name is logged and
                // thrown, so a new validated binding needs a case here.
                switch (columnName)
                {
                    case nameof(ProxyHostname):
                        return HostnameError;
                    case nameof(ProxyPort):
                        return PortError;
                    default:
                        var ex = new ArgumentOutOfRangeException(nameof(columnName), columnName, "Validation not supported.");
                        _logger.LogError("Error (Exception) - {ExceptionMessage}", ex.Message);
                        throw ex;
                }
            }
        }

        /// <summary>"Perform application-defined tasks associated with freeing, releasing, or resetting unmanaged resources. (type=XYZType)"</summary>
        /// <stereotype>behavior</stereotype>
        public void Dispose()
        {
            _logger.LogInformation(nameof(Dispose));
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>"Dispose of resources, called by Dispose(); (type=Extern)"</summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        /// <stereotype>extern</stereotype>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_isDisposed)
            {
                _isDisposed = true;
            }
        }

        /// <summary>"Save logging settings to local state. (type=XYZType)"</summary>
        /// <stereotype>method</stereotype>
        private async Task SaveLoggingSettings()
        {
            _logger.LogInformation(nameof(SaveLoggingSettings));

            await CommitLoggingStateToUserSettingsService();
        }

        /// <summary>"Save only valid proxy settings to local state. (type=XYZType)"</summary>
        /// <stereotype>method</stereotype>
        private async Task SaveOnlyValidProxySettings()
        {
            _logger.LogInformation(nameof(SaveLoggingSettings));

            // The hostname and port errors only block a save in Other mode; DefaultCredentials and
            // Custom are committed even while those fields are invalid.
            switch (_proxyMode)
            {
                case ProxyMode.DefaultCredentials:
                case ProxyMode.Custom:
                    await CommitProxyStateToUserSettingsService();
                    break;
                case ProxyMode.Other:
                    if (string.IsNullOrWhiteSpace(HostnameError) && string.IsNullOrWhiteSpace(PortError))
                    {
                        await CommitProxyStateToUserSettingsService();
                    }

                    break;
                default:
                    // An enum value outside the three cases throws into the discarded task, so the
                    // caller never sees the failure.
                    throw new System.ArgumentOutOfRangeException(nameof(_proxyMode), _proxyMode, "Undefined enum value");
            }
        }

        /// <summary>"Validate the given hostname and return an error if hostname is invalid or empty. (type=XYZType)"</summary>
        /// <param name="hostName">Name of the host.</param>
        /// <returns>Returns null or an error.</returns>
        /// <stereotype>method</stereotype>
        private static string? ValidateProxyHostname(string? hostName)
        {
            string? error = null;
            // Null, empty and whitespace-only names all give the "empty" error rather than
            // reaching CheckHostName.
            if (!string.IsNullOrWhiteSpace(hostName))
            {
                var type = Uri.CheckHostName(hostName);
                if (type != UriHostNameType.IPv4 && type != UriHostNameType.IPv6 && type != UriHostNameType.Dns)
                {
                    error = "Hostname ist ungültig. (Gültig ist eine IPv4-, IPv6- oder DNS Adresse)";
                }
            }
            else
            {
                error = "Hostname leer.";
            }

            return error;
        }

        /// <summary>"Validate the given port and return an error if port is invalid, port should be int16. (type=XYZType)"</summary>
        /// <param name="port">The port.</param>
        /// <returns>Returns null or an error.</returns>
        /// <stereotype>method</stereotype>
        private static string? ValidateProxyPort(string? port)
        {
            string? error = null;
            // Parsing into int first lets values outside 0 to 65535, such as "70000" or "-1", get
            // the range message instead of the generic one.
            var result = int.TryParse(port, out var parsedPort);

            if (result)
            {
                const int lowerPortLimit = ushort.MinValue;
                const int upperPortLimit = ushort.MaxValue;

                // The bounds are inclusive, so "0" and "65535" are both valid, while "65536" gives
                // the range error.
                if (parsedPort < lowerPortLimit || parsedPort > upperPortLimit)
                {
                    error = $"Port muss zwischen {ushort.MinValue} und {ushort.MaxValue} liegen.";
                }
            }
            else
            {
                error = "Port ist ungültig.";
            }

            return error;
        }

        /// <summary>"Init proxy settings from app state. (type=XYZType)"</summary>
        /// <stereotype>method</stereotype>
        private void FetchProxyStateFromUserSettingsService()
        {
            _proxyMode = _userSettingsService.ProxySettings.ProxyMode;
            _proxyPort = _userSettingsService.ProxySettings.Port.ToString(CultureInfo.InvariantCulture);
            _proxyHostname = _userSettingsService.ProxySettings.Hostname;
            _proxyUserName = _userSettingsService.ProxySettings.UserName;
            _proxyPassword = _userSettingsService.ProxySettings.UserPassword;
            _bypassOnLocal = _userSettingsService.ProxySettings.BypassOnLocal;
        }

        /// <summary>"Init logging settings from app state. (type=XYZType)"</summary>
        /// <stereotype>method</stereotype>
        private void FetchLoggingStateFromUserSettingsService()
        {
            _isLoggingEnabled = GetIsLoggingEnabled();
        }

        /// <summary>"Commit proxy state to app state. (type=XYZType)"</summary>
        /// <stereotype>method</stereotype>
        private async Task CommitProxyStateToUserSettingsService()
        {
            // A port that does not parse leaves port at 0, and that 0 is what gets stored and
            // passed to the HTTP client.
            _ = ushort.TryParse(ProxyPort, out var port);

            _userSettingsService.ProxySettings.Port = port;
            _userSettingsService.ProxySettings.ProxyMode = ProxyMode;
            _userSettingsService.ProxySettings.Hostname = ProxyHostname;
            _userSettingsService.ProxySettings.UserName = ProxyUserName;
            _userSettingsService.ProxySettings.UserPassword = ProxyPassword;
            _userSettingsService.ProxySettings.BypassOnLocal = BypassOnLocal;

            // The live proxy is updated before the save is awaited, so it takes effect even if
            // persisting fails.
            _httpClientService.SetProxy(ProxyMode, BypassOnLocal, ProxyHostname, port, ProxyUserName, ProxyPassword);
            await _userSettingsService.SaveAsync().ConfigureAwait(true);
        }

        /// <summary>"Commit logging state to app state. (type=XYZType)"</summary>
        /// <stereotype>method</stereotype>
        private async Task CommitLoggingStateToUserSettingsService()
        {
            // A null switch means the stored level was neither Warning nor Information; that level
            // is left untouched rather than overwritten.
            if (IsLoggingEnabled != null)
            {
                // The switch maps onto the default log level: on means Information and off means
                // Warning, so warnings are still written either way.
                _userSettingsService.LoggingSettings.LogLevel.Default = IsLoggingEnabled.Value
                                                                            ? LogLevel.Information.ToString()
                                                                            : LogLevel.Warning.ToString();
                await _userSettingsService.SaveAsync().ConfigureAwait(true);
            }
        }

        /// <summary>"Gets the is logging enabled. (type=XYZType)"</summary>
        /// <stereotype>get</stereotype>
        /// <returns>The log level setting off the provided LogLevel.Default string.</returns>
        private bool? GetIsLoggingEnabled()
        {
            bool? isLoggingEnabled = null;

            // The comparison ignores case, so "warning" and "Warning" both read as off; any other
            // level, such as Debug, gives null.
            if (string.Compare(
                _userSettingsService.LoggingSettings.LogLevel.Default,
                LogLevel.Warning.ToString(),
                StringComparison.OrdinalIgnoreCase) == 0)
            {
                isLoggingEnabled = false;
            }
            else if (string.Compare(
                    _userSettingsService.LoggingSettings.LogLevel.Default,
                    LogLevel.Information.ToString(),
                    StringComparison.OrdinalIgnoreCase) == 0)
            {
                isLoggingEnabled = true;
            }

            return isLoggingEnabled;
        }

        /// <summary>
        /// Gets the complete version number.
        /// </summary>
        /// <returns>The complete version number.</returns>
        private string GetCompleteVersionNumber()
        {
            var fileVersionInfo = _appSettingsService.FileVersionInfo;
            return $"{fileVersionInfo.FileMajorPart}.{fileVersionInfo.FileMinorPart}.{fileVersionInfo.FileBuildPart}.{fileVersionInfo.FilePrivatePart}";
        }

        /// <summary>
        /// Gets the logging path.
        /// </summary>
        /// <returns>The logging path.</returns>
        private string GetLoggingDirectory()
        {
            return _appSettingsService.LogFileDirectory;
        }

        /// <summary>"Executes the command to navigate to the logging path (type=XYZType)"</summary>
        /// <stereotype>method</stereotype>
        private async Task ExecuteNavigateToLoggingPath()
        {
            _logger.LogInformation(nameof(ExecuteNavigateToLoggingPath));
            await OpenFolderAsync(LoggingDirectory);
        }

        /// <summary>"Opens the folder (type=XYZType)"</summary>
        /// <param name="loggingDirectory">The logging directory.</param>
        /// <stereotype>method</stereotype>
        private async Task OpenFolderAsync(string loggingDirectory)
        {
            // Shell execute makes the folder open in the system's file browser rather than being
            // run as a program.
            var psi = new ProcessStartInfo(loggingDirectory)
            {
                UseShellExecute = true,
            };

            // The start runs off the UI thread, and its failures are only logged, so the command
            // never faults.
            await Task.Run(() =>
                   {
                       try
                       {
                           Process.Start(psi);
                       }
                       catch (Exception e)
                       {
                           _logger.LogError(
                               "Error (Exception) - {ExceptionMessage} - The logging path directory could not be started. Path: {LDirectory}",
                               e.Message,
                               loggingDirectory);
                       }
                   });
        }
    }
}
