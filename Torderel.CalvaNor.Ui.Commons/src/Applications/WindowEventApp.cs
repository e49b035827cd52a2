using System.Windows;
using System.Windows.Interop;

namespace Torderel.CalvaNor.Ui.Commons.Applications;

/// <summary>
/// Application without a visible window: on startup it creates a hidden main window with the given
/// title, so other processes can find the program by that title and send it window messages.
/// Closing that window ends the application.
/// </summary>
public class WindowEventApp : HostingApp
{
    /// <summary>
    /// Parameters of the <see cref="WindowEventApp"/>.
    /// </summary>
    /// <param name="HiddenWindowTitle">Title of the hidden window.</param>
    public new record Parameters(string HiddenWindowTitle);

    private readonly Parameters _windowEventParameters;

    protected WindowEventApp(LoggingApp.Parameters loggingParameters, HostingApp.Parameters hostingParameters,
        Parameters windowEventParameters) : base(loggingParameters, hostingParameters)
    {
        _windowEventParameters = windowEventParameters;
    }

    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        // The first window of the application becomes its main window; it is never shown, the
        // handle alone creates the native window with its title.
        var window = new Window { Title = _windowEventParameters.HiddenWindowTitle };
        new WindowInteropHelper(window).EnsureHandle();
        base.OnStartup(e);
    }
}
