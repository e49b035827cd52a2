using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Torderel.CalvaNor.NamedPipe.Contracts;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.NamedPipe;

/// <summary>
/// Server side; accepts any number of clients, each on its own pipe instance, and numbers them 0,
/// 1, 2 in order of connection.
/// </summary>
public class NamedPipeServer : NamedPipeBase<NamedPipeServerStream>, IServer
{
    /// <summary>
    /// Used as both in and out buffer size of every pipe instance, in bytes.
    /// </summary>
    public const int DefaultBufferSize = 1024;
    public const InterProcessAccess DefaultInterProcessAccess = InterProcessAccess.ThisSession;
    private readonly int _bufferSize;
    private readonly InterProcessAccess _interProcessAccess;
    private CancellationTokenSource _cancellationTokenSource;
    private int _nextClientId;

    public NamedPipeServer(ILogger logger, string name, int bufferSize = DefaultBufferSize, InterProcessAccess interProcessAccess = DefaultInterProcessAccess)
        : base(logger, name)
    {
        Logger?.LogInformation("Constructor NamedPipeServer {Name}", name);
        _bufferSize = bufferSize;
        _interProcessAccess = interProcessAccess;
    }

    #region events

    /// <summary>
    /// Occurs when a client has connected to the server.
    /// </summary>
    public event EventHandler<ClientConnectedEventArgs> ClientConnected;

    /// <summary>
    /// Executes the triggers of the ClientConnected event handler.
    /// </summary>
    /// <param name="clientId">The client identifier that connected to the server.</param>
    private void OnClientConnected(int clientId)
    {
        Logger?.LogInformation("OnClientConnected {Name} Id {Id}", Name, clientId);
        ClientConnected?.Invoke(this, new ClientConnectedEventArgs(clientId));
    }

    /// <summary>
    /// Occurs when server is starting to listen for client connections.
    /// </summary>
    public event EventHandler ServerStarted;

    /// <summary>
    /// Executes the triggers of the server started event handler.
    /// </summary>
    private void OnServerStarted()
    {
        Logger?.LogInformation("OnServerStarted {Name}", Name);
        ServerStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Occurs when server is stopped listening for client connections.
    /// </summary>
    public event EventHandler ServerStopped;

    /// <summary>
    /// Executes the triggers of the server stopped event handler.
    /// </summary>
    private void OnServerStopped()
    {
        Logger?.LogInformation("OnServerStopped {Name}", Name);
        ServerStopped?.Invoke(this, EventArgs.Empty);
    }

    #endregion events

    /// <summary>
    /// Sends a message to a connected client.
    /// </summary>
    /// <param name="message">The message to send to the connected client.</param>
    /// <param name="clientId">The client identifier that will receive the message.</param>
    /// <returns>Task</returns>
    public async Task Send(string message, int clientId)
    {
        Logger?.LogInformation("Send {Name} Id {Id}", Name, clientId);
        await Stream[clientId].WriteString(message);
    }

    /// <summary>
    /// Return true if IsCancellationRequested is true.
    /// </summary>
    /// <returns>Boolean</returns>
    private bool IsCancelled() => _cancellationTokenSource is { IsCancellationRequested: true };

    /// <summary>
    /// Start server that listens new connections to clients.
    /// </summary>
    /// <returns>Task</returns>
    public async Task Start()
    {
        Logger?.LogInformation("Start {Name}", Name);
        // A running server is left alone; a stopped one gets a new token source so it can listen
        // again.
        if (_cancellationTokenSource is { IsCancellationRequested: false })
        {
            return;
        }

        _cancellationTokenSource = new CancellationTokenSource();
        // The listen loop is not awaited; its errors are only logged inside it.
        _ = Task.Run(listeningForNewConnectionsAsync, _cancellationTokenSource.Token);
        OnServerStarted();
    }

    /// <summary>
    /// Stop server from listening new client connections.
    /// </summary>
    /// <returns>Task</returns>
    public async Task Stop()
    {
        Logger?.LogInformation("Stop {Name}", Name);
        // Cancelling ends the listen loop and any read loops at their next check; clients already
        // connected keep their pipes until they send or disconnect.
        _cancellationTokenSource?.Cancel();
        OnServerStopped();
    }

    /// <summary>
    /// Listening new client connections to server.
    /// </summary>
    /// <returns>Task</returns>
    private async Task listeningForNewConnectionsAsync()
    {
        try
        {
            // https://docs.microsoft.com/de-de/dotnet/standard/io/how-to-use-named-pipes-for-network-interprocess-communication
            var pipeSecurity = PipeSecurityFactory.Create(_interProcessAccess);
            // Counting goes on after Stop and Start, since earlier clients may still be connected.
            var clientId = _nextClientId;

            // Each pass creates a fresh pipe instance, so one instance always waits for the next
            // client while earlier ones serve theirs.
            while (!IsCancelled())
            {
                Initialize(
                    NamedPipeServerStreamAcl.Create(
                        Name,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Message, // Not accessible @linux
                        PipeOptions.Asynchronous,
                        _bufferSize,
                        _bufferSize,
                        pipeSecurity),
                    clientId);
                await Pipe[clientId].WaitForConnectionAsync(_cancellationTokenSource.Token);

                // Receive the waiting client.
                _ = OnNamedPipeClientConnectedAsync(Pipe[clientId], clientId, _cancellationTokenSource.Token);
                // Ids are never reused; after ids 0 and 1 disconnect the next client still gets 2.
                _nextClientId = ++clientId;
            }
        }
        catch (OperationCanceledException ex)
        {
            Logger?.LogInformation("(OperationCanceledException) in listeningForNewConnectionsAsync() - {Exception}", ex.Message);
        }
        catch (Exception ex)
        {
            Logger?.LogCritical("Critical (Exception) in listeningForNewConnectionsAsync() - {Exception}", ex.Message);
        }
    }

    /// <summary>
    /// Executes when a client has connected to the server.
    /// </summary>
    /// <param name="stream">TThe stream</param>
    /// <param name="clientId">The client identifier that connected to the server.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>Task</returns>
    private Task OnNamedPipeClientConnectedAsync(Stream stream, int clientId, CancellationToken cancellationToken)
    {
        Logger?.LogInformation("OnNamedPipeClientConnectedAsync {Name} Id {Id}", this.Name, clientId);
        try
        {
            OnClientConnected(clientId);
            // Blocks only until the reading task is started, since StartReading does not wait for
            // the read loop to finish.
            StartReading(clientId, cancellationToken).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Logger?.LogCritical("Critical (Exception) in OnNamedPipeClientConnectedAsync() - {Exception}", ex.Message);
            // A violation in access rights would normally result at this point
#pragma warning disable S108 // Nested blocks of code should not be left empty
            // Cannot be recovered anyway - should fail securely => Or do nothing and just hope that the connection did not fail
#pragma warning restore S108 // Nested blocks of code should not be left empty
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Stop is not awaited; its work completes before the call returns, so pipes are disposed
        // after cancellation.
        Stop();
        base.Dispose();
    }
}
