using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Torderel.CalvaNor.NamedPipe.Contracts;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.NamedPipe;

/// <summary>
/// Shared state for client and server: one pipe and one string wrapper per client id, kept in two
/// dictionaries that must hold the same keys. They are concurrent dictionaries, because each read
/// loop removes its own entries on a pool thread while others read or Dispose clears them.
/// </summary>
public abstract class NamedPipeBase<T> : IPcConnection where T : PipeStream
{
    protected readonly ILogger Logger;
    protected readonly string Name;
    /// <summary>
    /// Keyed by client id; the client always uses id 0, the server counts up from 0.
    /// </summary>
    protected ConcurrentDictionary<int, T> Pipe;
    protected ConcurrentDictionary<int, StreamString> Stream;

    protected NamedPipeBase(ILogger logger, string pipeName)
    {
        Logger = logger;
        Name = pipeName;
        Pipe = new ConcurrentDictionary<int, T>();
        Stream = new ConcurrentDictionary<int, StreamString>();
    }

    /// <inheritdoc />
    public event EventHandler<DisconnectedEventArgs> Disconnected;

    /// <summary>
    /// Raises the event before the pipe is closed, so handlers still see the entry, then drops both
    /// dictionary entries for this id.
    /// </summary>
    private void OnDisconnected(int clientId)
    {
        Logger?.LogInformation("OnDisconnected {Name} Id {Id}", Name, clientId);
        Disconnected?.Invoke(this, new DisconnectedEventArgs(clientId));

        // An id that was already removed, for example after Dispose cleared the dictionaries,
        // is left alone.
        if (!Pipe.TryRemove(clientId, out var pipe))
        {
            return;
        }

        if (pipe.IsConnected)
        {
            pipe.Close();
        }

        pipe.Dispose();

        if (Stream.TryRemove(clientId, out var stream))
        {
            stream.Dispose();
        }
    }

    /// <inheritdoc />
    public event EventHandler<MessageReceivedEventArgs> MessageReceived;

    /// <summary>
    /// Executes the triggers for the MessageReceived event handler.
    /// </summary>
    /// <param name="message">The message send by the client.</param>
    /// <param name="clientId">The client identifier on the server.</param>
    private void OnMessageReceived(string message, int clientId)
    {
        Logger?.LogInformation("OnMessageReceived {Name} Id {Id}", Name, clientId);
        MessageReceived?.Invoke(this, new MessageReceivedEventArgs(message, clientId));
    }

    /// <summary>
    /// Initializes the internal stream reader and writer using the <paramref name="pipeStream"/>.
    /// </summary>
    /// <param name="pipeStream">The underlying pipe stream to use as communication access.</param>
    /// <param name="clientId">The client identifier on the server.</param>
    protected void Initialize(T pipeStream, int clientId)
    {
        Pipe[clientId] = pipeStream;
        Stream[clientId] = new StreamString(pipeStream);
    }

    /// <summary>
    /// Executes the reader and triggers the MessageReceived event handler if a message has been received.
    /// </summary>
    /// <param name="clientId">The client identifier on the server.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>Task</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S2589:Boolean expressions should not be gratuitous", Justification = "<Pending>")]
    protected async Task StartReading(int clientId, CancellationToken cancellationToken)
    {
        Logger?.LogInformation("StartReading {Name}", Name);
        // StartNew with an async lambda returns the outer task, so awaiting it only waits until
        // the loop starts, not until it ends.
        await Task.Factory.StartNew(async () =>
        {
            try
            {
                // The token is checked only between messages; a pending read is not cancelled by
                // it, so the loop ends only after the next message or a disconnect.
                while (true && !cancellationToken.IsCancellationRequested)
                {
                    var message = await Stream[clientId].ReadString();
                    OnMessageReceived(message, clientId);
                }
            }
            catch (InvalidOperationException ex)
            {
                Logger?.LogInformation("Critical (InvalidOperationException) in StartReading() - {Exception}", ex.Message);
                OnDisconnected(clientId);
            }
            catch (OperationCanceledException ex)
            {
                Logger?.LogInformation("Critical (OperationCanceledException) in StartReading() - {Exception}", ex.Message);
                OnDisconnected(clientId);
            }
            catch (Exception ex)
            {
                Logger?.LogCritical("Critical (Exception) in StartReading() - {Exception}", ex.Message);
                OnDisconnected(clientId);
            }
        });
    }

    /// <inheritdoc />
    public virtual void Dispose()
    {
        foreach (var kvp in Pipe)
        {
            if (kvp.Value.IsConnected)
            {
                kvp.Value.Close();
            }
            kvp.Value.Dispose();
        }
        Pipe.Clear();

        foreach (var kvp in Stream)
        {
            kvp.Value.Dispose();
        }
        Stream.Clear();
    }
}
