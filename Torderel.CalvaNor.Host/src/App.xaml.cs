/*
 * Sets up the main application by passing four parameter sets to the base constructor: a
 * single-instance name, a logger, a settings file and a hidden window title. It then adds this
 * app's services to the inherited host builder. A dispatcher exception handler logs critical
 * failures.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Torderel.CalvaNor.Ipc.Commons;
using Torderel.CalvaNor.Ui.Commons.Applications;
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
        // HostServices.Configure is passed as the delegate that registers this app's services on
        // the inherited host builder.
        HostBuilder.ConfigureServices(HostServices.Configure);
    }

    private void OnDispatcherUnhandledException(object sender,
        global::System.Windows.Threading.DispatcherUnhandledExceptionEventArgs dispatcherUnhandledException)
    {
        // Only the exception message is logged, so the stack trace and any inner exceptions are
        // left out of this entry.
        Logger.LogCritical($@"Critical (Exception) - {dispatcherUnhandledException.Exception.Message}");
        // With Handled left false, WPF keeps treating the exception as unhandled and the
        // application terminates.
        dispatcherUnhandledException.Handled = false; //Abort application
    }
}
