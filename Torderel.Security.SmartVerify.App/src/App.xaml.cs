/*
 * Builds the application's generic host, which provides dependency injection, configuration and
 * logging, and exposes its service provider through the static ServiceProvider so views such as
 * MainWindow can resolve services. Configuration is built in two stages: ConfigureHost loads
 * appsettings.SmartVerify.json from the program directory, and ConfigureApp then reads
 * UserSettingsServiceOptions from it to add the per-user settings file. If Build fails with an
 * InvalidDataException, the user settings file is moved aside and the host is rebuilt.
 * File-not-found and access errors instead rebuild the host without that stage, and in both cases
 * LoginMode records the failure. OnStartup starts the host only in the instance that owns the
 * named mutex, and OnExit releases the mutex and stops the host.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

using Torderel.Security.SmartVerify.App.ViewModels;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;

using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services;
using Torderel.Security.SmartVerify.Shared.Services.AppSettingsServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.AuthenticationTokenServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.InteractionTimeoutServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using NReco.Logging.File;


namespace Torderel.Security.SmartVerify.App
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Built once in the constructor. It is started in OnStartup, then stopped and disposed in
        /// OnExit, but only when this instance created the mutex.
        /// </summary>
        private readonly IHost host;
        /// <summary>
        /// Static named mutex that the first running instance holds until OnExit releases it.
        /// </summary>
        private static Mutex _mutex = null;
        /// <summary>
        /// Set by the Mutex constructor in OnStartup; it is true only when this process created the
        /// named mutex, meaning no other instance already holds it.
        /// </summary>
        private bool isMutexCreated = false;

        public App()
        {
            try
            {
                // Each Configure step and the configuration file loads run inside Build, so a
                // faulty settings file surfaces here as one of the exceptions caught below.
                host = Host.CreateDefaultBuilder()
                    .ConfigureHostConfiguration(ConfigureHost)
                    .ConfigureLogging(ConfigureLogging)
                    .ConfigureServices(ConfigureServices)
                    .ConfigureAppConfiguration(ConfigureApp)
                    .Build();
                ServiceProvider = host.Services;
            }
            catch (InvalidDataException invalidDataException)
            {
                // This timestamp becomes the prefix of the backup name. Because hh is the 12-hour
                // hour, 15:07:09 yields 030709 in the time part.
                var renameDate = System.DateTime.Now.ToString("yyyyMMdd_hhmmss");
                // A fixed path under the roaming AppData folder that does not depend on
                // UserSettingsServiceOptions.FileName.
                string datasourceNew = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "TORDEREL\\KONFIG\\SmartVerify\\UserSettings.json");
                string datasourceOld = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "TORDEREL\\KONFIG\\SmartVerify\\" + renameDate + "_UserSettings.json_old");
                // Moving the file aside keeps the rebuild from reading the same content at this
                // path; if no file exists there, nothing is moved.
                if (File.Exists(datasourceNew))
                {
                    File.Move(datasourceNew, datasourceOld);
                }

                // Uses the same pipeline as the first attempt, including ConfigureApp, and an
                // exception thrown here is not caught.
                host = Host.CreateDefaultBuilder()
                    .ConfigureHostConfiguration(ConfigureHost)
                    .ConfigureLogging(ConfigureLogging)
                    .ConfigureServices(ConfigureServices)
                    .ConfigureAppConfiguration(ConfigureApp)
                    .Build();

                ServiceProvider = host.Services;

                // LoginViewModel is registered as a singleton, so the LoginMode set here is the
                // value every later consumer of ILoginViewModel sees.
                ILoginViewModel loginViewModel = ServiceProvider.GetRequiredService<ILoginViewModel>();
                loginViewModel.LoginMode = LoginMode.UserSettingsParseFailure;

                ServiceProvider.GetRequiredService<ILogger<App>>().LogError("Error (Exception) - {EMessage} - Json Parse Error in UserSettings.json", invalidDataException.Message);
            }
            catch (Exception e)
            {
                // Only these two errors get a host; any other is thrown on. This rebuild omits
                // ConfigureApp, so no user settings file is read at all.
                if (e is FileNotFoundException || e is UnauthorizedAccessException)
                {
                    host = Host.CreateDefaultBuilder()
                    .ConfigureHostConfiguration(ConfigureHost)
                    .ConfigureLogging(ConfigureLogging)
                    .ConfigureServices(ConfigureServices)
                    .Build();

                    ServiceProvider = host.Services;
                    ServiceProvider.GetRequiredService<ILoginViewModel>().LoginMode = LoginMode.UserSettingsAccessRightsFailure;

                    ServiceProvider.GetRequiredService<ILogger<App>>().LogError("Error (Exception) - {ExMessage} - Zugriffsrechte UserSettings.json prüfen.", e.Message);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Assigned on every constructor path that builds a host and null before that; MainWindow
        /// resolves ICalvaNorHostApi through it.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; }

        /// <summary>
        /// The program directory, used as the base path for appsettings.SmartVerify.json.
        /// </summary>
        private static string AssemblyDirectory => AppContext.BaseDirectory;

        protected override async void OnStartup(StartupEventArgs e)
        {
            // With initiallyOwned set to true, the creating process owns the mutex at once, while
            // a later process gets isMutexCreated false and does not acquire it.
            _mutex = new Mutex(initiallyOwned: true, name: "{FFD01C23-6D82-4F13-8050-B44B513EB7E1}", out isMutexCreated);
            if (isMutexCreated)
            {
                // The await hands control back to the dispatcher, so in the first instance
                // base.OnStartup runs only after the host has started.
                await host.StartAsync();
            }
            else
            {
                // Shutdown is only requested, so execution still reaches base.OnStartup; OnExit
                // then takes the second-instance branch without touching the host.
                Current.Shutdown();
            }
            base.OnStartup(e);
        }

        /// <summary>
        /// A missing file is not an error because the source is optional, and reloadOnChange lets
        /// edits to the file update the configuration while the program runs.
        /// </summary>
        private static void ConfigureHost(IConfigurationBuilder builder) => builder.SetBasePath(AssemblyDirectory).AddJsonFile("appsettings.SmartVerify.json", optional: true, reloadOnChange: true);

        private static void ConfigureLogging(HostBuilderContext context, ILoggingBuilder loggingBuilder)
        {
            // Any exception in this block is swallowed, so the host still builds, just without
            // file logging.
            try
            {
                IConfigurationSection configSecLogging = context.Configuration.GetSection("Logging");
                // The path comes from Logging:File:Path; with no value there, no file logger is
                // added.
                string? path = configSecLogging.GetSection("File:Path").Value;

                if (!string.IsNullOrWhiteSpace(path))
                {
                    var directoryPath = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(path));
                    if (directoryPath != null)
                    {
                        DirectoryInfo directory = new(directoryPath);
                        if (!directory.Exists) directory.Create();

                    }
                    // Passes the whole Logging section to the NReco file logger, which reads its
                    // own settings from it.
                    loggingBuilder.AddFile(configSecLogging);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Transient view models get a new instance on every resolution, while all other services
        /// here are singletons shared for the host's lifetime.
        /// </summary>
        private static void ConfigureServices(HostBuilderContext context, IServiceCollection services)
        {
            _ = services.AddTransient<IConfirmationTransactionViewModel, ViewModels.ConfirmationTransactionViewModel>();
            _ = services.AddTransient<IEbicsTransactionViewModel, ViewModels.EbicsTransactionViewModel>();
            _ = services.AddTransient<IKontoTransactionViewModel, ViewModels.KontoTransactionViewModel>();

            _ = services.AddSingleton<IMenuBarViewModel, ViewModels.MenuBarViewModel>();
            _ = services.AddSingleton<IConfigurationViewModel, ViewModels.ConfigurationViewModel>();
            _ = services.AddSingleton<IOverviewViewModel, ViewModels.OverviewViewModel>();
            _ = services.AddSingleton<IPaymentOrderViewModel, ViewModels.PaymentOrderViewModel>();
            _ = services.AddSingleton<ILegalViewModel, ViewModels.LegalViewModel>();

            _ = services.AddSingleton<IMainViewModel, ViewModels.MainViewModel>();
            _ = services.AddSingleton<ILoginViewModel, ViewModels.LoginViewModel>();
            _ = services.AddSingleton<IViewModelNavigator, ViewModels.Common.ViewModelNavigator>();
            _ = services.AddSingleton<ITransactionsService, Shared.Services.TransactionsService>();
            _ = services.AddSingleton<SmartCard.Contract.ISmartCardService, SmartCard.SmartCardService>();
            _ = services.AddSingleton<ISmartCardServiceAdapter, Shared.Services.SmartCardServiceAdapter>();
            _ = services.AddSingleton<IEbicsPasswordService, Shared.Services.EbicsPasswordService>();
            _ = services.AddSingleton<IHttpClientService, Shared.Services.HttpClientService>();
            _ = services.AddSingleton<IAuthenticationTokenService, Shared.Services.AuthenticationTokenService>();
            _ = services.AddSingleton<SmartCard.Contract.ICalvaNorHostApi, SmartCard.CalvaNorHostApi>();
            _ = services.AddSingleton<ViewModels.Commands.ICommandFactory, ViewModels.Commands.CommandFactory>();

            // Each options type is bound to the configuration section of the same name, and a
            // missing section leaves the options at their default values.
            _ = services.AddOptions<LoggingOptions>().Bind(context.Configuration.GetSection("Logging"));
            _ = services.AddSingleton<IAppSettingsService, Shared.Services.AppSettingsService>();

            _ = services.AddOptions<InteractionTimeoutServiceOptions>().Bind(context.Configuration.GetSection("InteractionTimeoutServiceOptions"));
            _ = services.AddSingleton<IInteractionTimeoutService, Shared.Services.InteractionTimeoutService>();

            _ = services.AddOptions<TmsRestApiServiceOptions>().Bind(context.Configuration.GetSection("TmsRestApiServiceOptions"));
            _ = services.AddSingleton<ITmsRestApiService, Shared.Services.TmsRestApiService>();

            _ = services.AddOptions<UserSettingsServiceOptions>().Bind(context.Configuration.GetSection("UserSettingsServiceOptions"));
            _ = services.AddSingleton<IUserSettingsService, UserSettingsService>();

            _ = services.AddOptions<AuthenticationTokenServiceOptions>().Bind(context.Configuration.GetSection("AuthenticationTokenServiceOptions"));
        }

        private static void ConfigureApp(HostBuilderContext hostBuilderContext, IConfigurationBuilder configurationBuilder)
        {
            // At this stage hostBuilderContext.Configuration holds the host configuration,
            // including appsettings.SmartVerify.json, so FileName is read from there.
            var userSettingsServiceOptions = new UserSettingsServiceOptions();
            hostBuilderContext.Configuration.GetSection("UserSettingsServiceOptions").Bind(userSettingsServiceOptions);
            if (!string.IsNullOrWhiteSpace(userSettingsServiceOptions.FileName))
            {
                // FileName may contain environment variables; for example, a %APPDATA% prefix
                // expands to the user's roaming folder.
                string path = Environment.ExpandEnvironmentVariables(userSettingsServiceOptions.FileName);
                // This source is added last, so its keys override same-named keys from earlier
                // sources, and because it is optional an absent file is not an error.
                _ = configurationBuilder.AddJsonFile(path, optional: true, reloadOnChange: true);
            }
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs dispatcherUnhandledException)
        {
            // The host can be null if construction failed, so a logger is looked up only when one
            // is available.
            if (host?.Services.GetService<ILogger<Application>>() is ILogger<Application> logger)
            {
                logger.LogCritical("Critical (Exception) - {ExceptionMessage}", dispatcherUnhandledException.Exception.Message);
            }

            // The exception is left unhandled, so WPF continues its default processing of it after
            // logging.
            dispatcherUnhandledException.Handled = false;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // GetRequiredService throws rather than returning null when no logger is registered.
            ILogger<App> logger = ServiceProvider.GetRequiredService<ILogger<App>>();
            if (logger != null)
            {
                logger.LogWarning("OnExit with exitCode: {EApplicationExitCode}", e.ApplicationExitCode);
            }

            // Only the instance that created the mutex started the host, so only that instance
            // releases the mutex and stops the host.
            if (isMutexCreated)
            {
                if (logger != null) logger.LogWarning("releasing mutex ...");
                // ReleaseMutex must be called on the owning thread. The mutex was acquired on the
                // dispatcher thread before the await in OnStartup, and OnExit also runs on that
                // thread.
                _mutex?.ReleaseMutex();
                if (logger != null) logger.LogWarning("stopping host ...");
                using (host)
                {
                    // Waits at most 5 seconds for hosted services to stop before the host is
                    // disposed; OnExit blocks for it, so the process does not end before.
                    host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                }
            }
            else
            {
                if (logger != null) logger.LogWarning("Mutex was not created because of second instance");
            }
            base.OnExit(e);
        }

    }
}
