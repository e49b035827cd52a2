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
        HostBuilder.ConfigureServices(HostServices.Configure);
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
