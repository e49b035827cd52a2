using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Torderel.CalvaNor.NamedPipe.Contracts;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.NamedPipe;

/// <summary>
/// Client side of a pipe; holds a single connection stored under id 0.
/// </summary>
public class NamedPipeClient : NamedPipeBase<NamedPipeClientStream>, IClient
{
    private CancellationTokenSource _cancellationTokenSource;

    public NamedPipeClient(ILogger logger, string name)
        : base(logger, name)
    {
        Logger?.LogInformation($"Constructor NamedPipeClient {name}");
    }

    #region events

    /// <summary>
    /// Occurs when the client has connected to the server.
    /// </summary>
    public event EventHandler ConnectedToServer;

    /// <summary>
    /// Executes the triggers of the ConnectedToServer event handler.
    /// </summary>
    private void OnConnectedToServer()
    {
        Logger?.LogInformation($"OnConnectedToServer {Name}");
        ConnectedToServer?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Occurs when client is preparing connection with server.
    /// </summary>
    public event EventHandler ClientStarted;

    /// <summary>
    /// Executes the triggers of the ClientStarted event handler.
    /// </summary>
    private void OnClientStarted()
    {
        Logger?.LogInformation($"OnClientStarted {Name}");
        ClientStarted?.Invoke(this, EventArgs.Empty);
    }

    #endregion events

    /// <summary>
    /// Starts the connection to the server.
    /// </summary>
    /// <returns>Task</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
    public async Task Connect()
    {
        // Connecting again replaces the id 0 entries without disposing the previous stream.
        Logger?.LogInformation($"Connect {Name}");
        // connection client to server
        Initialize(new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous), 0);
        try
        {
            OnClientStarted();
            _cancellationTokenSource = new CancellationTokenSource();
            // Waits with no timeout until a server instance with this name is listening, or until
            // Dispose cancels the token.
            await Pipe[0].ConnectAsync(_cancellationTokenSource.Token);
            // Message mode must be set after the connection exists, and it fails on platforms
            // without message-mode pipes.
            Pipe[0].ReadMode = PipeTransmissionMode.Message; // Not accessible @linux
            OnConnectedToServer();
            // The connection exists but pipe stream can't read any message because there is no data.
            // "Unspecified error" will be triggered when there is no message size limit (default value equals 512).
            // Also connection may fail when there is no read and send funktion on that site.
            // If the data size from server increases in enough, we will increase 512 in StreamString.ReadString() to limit
            await StartReading(0, _cancellationTokenSource.Token);
        }
        catch (Exception ex)
        {
            Logger?.LogCritical("Critical (Exception) in Connect() - " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Sends a message to the server.
    /// </summary>
    /// <param name="message">The message to send.</param>
    /// <returns>Task</returns>
    public async Task Send(string message)
    {
        Logger?.LogInformation($"Send {Name}");
        await Stream[0].WriteString(message);
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Cancel before Dispose so that a pending ConnectAsync ends before the pipe itself is
        // disposed.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        base.Dispose();
    }
}
