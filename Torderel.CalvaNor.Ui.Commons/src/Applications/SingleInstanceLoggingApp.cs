using System.Windows;

namespace Torderel.CalvaNor.Ui.Commons.Applications;

/// <summary>
/// Application of which only one instance runs: a further instance finds the named mutex and shuts
/// down before it creates its window or host.
/// </summary>
public class SingleInstanceLoggingApp : WindowEventApp
{
    /// <summary>
    /// Parameters of the <see cref="SingleInstanceLoggingApp"/>.
    /// </summary>
    /// <param name="SingleInstanceName">Name of the mutex that marks the running instance.</param>
    public new record Parameters(string SingleInstanceName);

    private readonly Parameters _singleInstanceParameters;
    private Mutex? _mutex;
    private bool _isMutexCreated;

    public SingleInstanceLoggingApp(Parameters singleInstanceParameters, LoggingApp.Parameters loggingParameters,
        HostingApp.Parameters hostingParameters, WindowEventApp.Parameters windowEventParameters)
        : base(loggingParameters, hostingParameters, windowEventParameters)
    {
        _singleInstanceParameters = singleInstanceParameters;
    }

    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        _mutex = new Mutex(initiallyOwned: true, _singleInstanceParameters.SingleInstanceName, out _isMutexCreated);
        if (!_isMutexCreated)
        {
            Shutdown();
            return;
        }
        base.OnStartup(e);
    }

    /// <inheritdoc />
    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        // Only the owning instance releases the mutex; ReleaseMutex on a mutex not owned throws.
        if (_isMutexCreated)
        {
            _mutex?.ReleaseMutex();
        }
        _mutex?.Dispose();
    }
}
