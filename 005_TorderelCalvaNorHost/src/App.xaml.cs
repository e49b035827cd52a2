using System;
using System.Diagnostics.CodeAnalysis;
using Torderel.CalvaNor.CredentialUi;
using Torderel.CalvaNor.CredentialUi.Contract;
using Torderel.CalvaNor.Host.AuthTokenPlugin.Services;
using Torderel.CalvaNor.Host.CredentialUiPlugin.Contract;
using Torderel.CalvaNor.Host.CredentialUiPlugin.Services;
using Torderel.CalvaNor.Host.NotificationUiPlugin.Contract;
using Torderel.CalvaNor.Host.NotificationUiPlugin.Services;
using Torderel.CalvaNor.Ipc.Commons;
using Torderel.CalvaNor.JsonRpc;
using Torderel.CalvaNor.JsonRpc.Contract;
using Torderel.CalvaNor.Ui.Commons.Applications;
using Torderel.CalvaNor.AuthToken.Contract;
using Torderel.CalvaNor.AuthToken.Services;
using Torderel.CalvaNor.NamedPipe;
using Torderel.CalvaNor.NamedPipe.Contracts;
using Torderel.CalvaNor.NotificationUi;
using Torderel.CalvaNor.NotificationUi.Contract;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.Host;

/// <summary>
/// Main app.
/// </summary>
[SuppressMessage(
    "Design", "CA1001:Types that own disposable fields should be disposable",
    Justification = "Global app object. Not disposed manually."
)]
public partial class App : SingleInstanceLoggingApp
{
    /// <inheritdoc />
    public App() : base(
        new SingleInstanceLoggingApp.Parameters(WellKnownIpcNameFactory.CalvaNorHostNet.CreateSingleInstanceName()),
        new LoggingApp.Parameters(LoggingApp.LoggerInterface.Create<App>()),
        new HostingApp.Parameters("appsettings.CalvaNorHostNet.json"),
        new WindowEventApp.Parameters(WellKnownIpcNameFactory.CalvaNorHostNet.CreateHiddenWindowTitle())
    )
    {
        // Registrations run when the host is built, after the configuration file has been loaded,
        // so the flags read here come from it.
        HostBuilder.ConfigureServices(
            (context, services) => {
                // The pipe server factory is registered for every configuration because more than
                // one plugin may build servers from it.
                services.AddTransient<INamedPipeJsonRpcServerFactory, NamedPipeJsonRpcServerFactory>();

                // Each plugin block is registered only when its configuration flag is set, so a
                // disabled plugin leaves none of its services in the container and nothing can
                // resolve them.
                if (IsServiceEnabled(context.Configuration, SmartCardCredentialUiPluginService.Name))
                {
                    services.AddTransient<ISmartCardCredentialUi, SmartCardCredentialUi>();
                    services.AddTransient<ISmartCardCredentialUiRpcServer, SmartCardCredentialUiRpcServer>();
                    // The session manager is a singleton so every transient UI and RPC server
                    // instance shares one set of sessions.
                    services.AddSingleton<ISmartCardCredentialUiSessionManager, SmartCardCredentialUiSessionManager>();
                    services.AddHostedService<SmartCardCredentialUiPluginService>();
                }

                if (IsServiceEnabled(context.Configuration, MessageBoxUiPluginService.Name))
                {
                    services.AddTransient<IMessageBoxUi, MessageBoxUi>();
                    services.AddTransient<IMessageBoxUiRpcServer, MessageBoxUiRpcServer>();
                    services.AddHostedService<MessageBoxUiPluginService>();
                }

                if (IsServiceEnabled(context.Configuration, AuthTokenPluginService.Name))
                {
                    services.AddSingleton<IHttpClientService, HttpClientService>();
                    services.AddSingleton<ITmsRestApiService, TmsRestApiService>();
                    services.AddSingleton<IAppSettingsAuthTokenService, AppSettingsAuthTokenService>();
                    services.AddSingleton<IUserSettingsAuthTokenService, UserSettingsAuthTokenService>();
                    // Options bind from the section named after the class, so renaming
                    // AuthenticationTokenServiceOptions also renames the configuration section it
                    // reads.
                    services.AddOptions<AuthenticationTokenServiceOptions>()
                        .Bind(context.Configuration.GetSection(nameof(AuthenticationTokenServiceOptions)));
                    services.AddSingleton<IAuthenticationTokenService, AuthenticationTokenService>();
                    services.AddTransient<INamedPipeCommNetService, NamedPipeCommNetService>();
                    services.AddHostedService<AuthTokenPluginService>();
                }
            }
        );
    }

    private static bool IsServiceEnabled(IConfiguration configuration, string serviceName)
    {
        var hostedPluginService =
            configuration.GetSection($"HostedPlugins:{serviceName}").Get<ServiceConfig>();

        // A missing section binds to null and a section without Enabled binds to false, so a
        // plugin starts only when HostedPlugins:<Name>:Enabled is set to true.
        return hostedPluginService != null && hostedPluginService.Enabled;
    }

    private void OnDispatcherUnhandledException(object sender,
        global::System.Windows.Threading.DispatcherUnhandledExceptionEventArgs dispatcherUnhandledException)
    {
        Logger.LogCritical($@"Critical (Exception) - {dispatcherUnhandledException.Exception.Message}");
        // Leaving Handled false lets WPF treat the exception as unhandled, which ends the process
        // after the critical entry is logged; setting it true would keep the app running in an
        // unknown state.
        dispatcherUnhandledException.Handled = false; //Abort application
    }
}
