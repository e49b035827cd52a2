using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Torderel.CalvaNor.Ui.Commons.Applications;

/// <summary>
/// Application that offers a <see cref="Logger"/>. The logger comes from the services of the host
/// once they are built; until then it discards its entries.
/// </summary>
public class LoggingApp : Application
{
    /// <summary>
    /// Parameters of the <see cref="LoggingApp"/>.
    /// </summary>
    /// <param name="CreateLogger">Resolves the app's logger from the built services.</param>
    public record Parameters(Func<IServiceProvider, ILogger> CreateLogger);

    /// <summary>
    /// Selects the logger interface the app logs through.
    /// </summary>
    public static class LoggerInterface
    {
        /// <summary>
        /// The app logs through <see cref="ILogger{T}"/>, so its category is the name of <typeparamref name="T"/>.
        /// </summary>
        public static Func<IServiceProvider, ILogger> Create<T>() => services => services.GetRequiredService<ILogger<T>>();
    }

    private readonly Parameters _loggingParameters;

    protected LoggingApp(Parameters loggingParameters)
    {
        _loggingParameters = loggingParameters;
    }

    /// <summary>
    /// Logger of the app.
    /// </summary>
    public ILogger Logger { get; private set; } = NullLogger.Instance;

    /// <summary>
    /// Takes the logger from the built services.
    /// </summary>
    protected void CreateLogger(IServiceProvider services)
    {
        Logger = _loggingParameters.CreateLogger(services);
    }
}
