using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.Ui.Commons.Applications;

/// <summary>
/// Application that runs a generic host: the <see cref="HostBuilder"/> exists from construction on,
/// so derived constructors can add their registrations; the host is built and started on startup
/// and stopped and disposed on exit.
/// </summary>
public class HostingApp : LoggingApp
{
    /// <summary>
    /// Parameters of the <see cref="HostingApp"/>.
    /// </summary>
    /// <param name="AppSettingsFileName">Name of the JSON configuration file in the program's folder.</param>
    public new record Parameters(string AppSettingsFileName);

    private IHost? _host;

    protected HostingApp(LoggingApp.Parameters loggingParameters, Parameters hostingParameters) : base(loggingParameters)
    {
        // The file is added to the host configuration, so context.Configuration in ConfigureServices
        // already carries its values.
        HostBuilder = Host.CreateDefaultBuilder()
            .ConfigureHostConfiguration(builder => builder
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile(hostingParameters.AppSettingsFileName, optional: false, reloadOnChange: false));
    }

    /// <summary>
    /// Builder of the host; registrations must be added before startup.
    /// </summary>
    public IHostBuilder HostBuilder { get; }

    /// <inheritdoc />
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _host = HostBuilder.Build();
        CreateLogger(_host.Services);
        Logger.LogInformation("Starting host");
        // Starting runs the ExecuteAsync of every registered hosted service.
        await _host.StartAsync();
    }

    /// <inheritdoc />
    protected override void OnExit(ExitEventArgs e)
    {
        if (_host != null)
        {
            Logger.LogInformation("Stopping host");
            // The exit must not return before the services have stopped, so this waits.
            _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            _host.Dispose();
            _host = null;
        }
        base.OnExit(e);
    }
}
