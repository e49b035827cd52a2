using Torderel.CalvaNor.JsonRpc.Contract;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.Host.CredentialUiPlugin.Services;

/// <summary>
/// The smart card service is a background service that handles incoming JSON-RPC calls via named pipe for requests coming from processes running in an interactive user session.
/// </summary>
public class SmartCardCredentialUiPluginService : BackgroundService
{

    private readonly ILogger<SmartCardCredentialUiPluginService> _logger;
    private readonly IServiceProvider _services;
    private readonly INamedPipeJsonRpcServerFactory _factory;

    public SmartCardCredentialUiPluginService(
        ILogger<SmartCardCredentialUiPluginService> logger,
        IServiceProvider services,
        INamedPipeJsonRpcServerFactory factory)
    {
        _logger = logger;
        _services = services;
        _factory = factory;
        _logger.LogInformation("Constructor");
    }

    public static string Name => "SmartCardCredentialUiPlugin";

    /// <summary>
    /// Registers a callback to start smart card dialog
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ExecuteAsync");
        stoppingToken.Register(() => { _logger.LogInformation("SmartCardCredentialUiPluginService terminated by cancellation token."); });

        // The endpoint name comes from a shared factory, so clients can derive the same pipe name
        // independently.
        var pipeName = Ipc.Commons.WellKnownIpcNameFactory.SmartCardPinDialogUi.CreateLocalServiceEndpointName();
        // Caps a single JSON-RPC message at 2048 bytes; requests or replies larger than this
        // cannot pass through the pipe.
        const int msgMaxSize = 2048;

        // The stopping token goes to the server, so host shutdown ends the listen loop started
        // below.
        var pipe = _factory.Get<Contract.ISmartCardCredentialUiRpcServer>(_services, _logger, pipeName, stoppingToken, msgMaxSize);
        // ExecuteAsync stays pending as long as the pipe listens; if it returns, the background
        // service ends.
        await pipe.ListenToStreamAsync();
    }
}
