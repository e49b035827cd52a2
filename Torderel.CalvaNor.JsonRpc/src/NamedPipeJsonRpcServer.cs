/*
 * Serves JSON-RPC over a named pipe. ListenToStreamAsync keeps creating server pipe instances and
 * waits for one client on each. It hands each connected stream to OnNamedPipeClientConnectedAsync
 * without awaiting it, so the next instance opens at once. Each connection resolves its own T from
 * the service provider, attaches it as the RPC target over a null-terminated message handler, and
 * waits until the session completes. The constructor's cancellation token ends both the accept
 * loop and every open session; each stream is disposed when its session ends, and each target when
 * its connection disconnects.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

using Torderel.CalvaNor.JsonRpc.Contract;
using Torderel.CalvaNor.NamedPipe;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using StreamJsonRpc;
using IServiceProvider = System.IServiceProvider;
using Task = System.Threading.Tasks.Task;

namespace Torderel.CalvaNor.JsonRpc;

public class NamedPipeJsonRpcServer<T> : INamedPipeJsonRpcServer<T> where T : IDisposable
{
    private const int DefaultBufferSize = Constants.DefaultBufferSize;
    private const InterProcessAccess DefaultInterProcessAccess = Constants.DefaultInterProcessAccess;
    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    private readonly string _pipeName;
    private readonly int _bufferSize;
    private readonly InterProcessAccess _interProcessAccess;
    private readonly CancellationToken _token;

    public NamedPipeJsonRpcServer(IServiceProvider services, ILogger logger, string pipeName, CancellationToken token, int bufferSize = DefaultBufferSize, InterProcessAccess interProcessAccess = DefaultInterProcessAccess)
    {
        this._services = services;
        this._logger = logger;
        this._pipeName = pipeName;
        this._token = token;
        this._bufferSize = bufferSize;
        this._interProcessAccess = interProcessAccess;
        this._logger.LogInformation("NamedPipeJsonRpcServer constructor");
    }

    public async Task ListenToStreamAsync()
    {
        this._logger.LogInformation("ListenToStreamAsync on #{name}.", this._pipeName);
        try
        {
            // Used only to number connections in log messages; the pre-increment at the call below
            // makes the first client #1.
            var clientId = 0;
            // Built once and reused for every pipe instance the loop creates.
            var pipeSecurity = PipeSecurityFactory.Create(this._interProcessAccess);
            // This callback only logs; the loop actually stops because the same token is passed to
            // WaitForConnectionAsync.
            _ = this._token.Register(() =>
            {
                this._logger.LogInformation("Terminated #{name}.", this._pipeName);
                return;
            });
            while (!this._token.IsCancellationRequested)
            {
                // A fresh instance is created on each pass because a server instance serves one
                // client, and MaxAllowedServerInstances lets earlier instances stay connected
                // while this one waits; the in and out buffers use the same size.
                var stream = NamedPipeServerStreamAcl.Create(
                    this._pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous,
                    this._bufferSize,
                    this._bufferSize,
                    pipeSecurity);
                // Cancelling the token throws OperationCanceledException here, which leaves the
                // loop through the first catch below.
                await stream.WaitForConnectionAsync(this._token);
                // Not awaited, so a long session doesn't hold up accepting the next client; that
                // task catches and logs its own exceptions.
                _ = this.OnNamedPipeClientConnectedAsync(stream, ++clientId);
            }
        }
        catch (OperationCanceledException)
        {
            this._logger.LogInformation("Stream was cancelled");
        }
        catch (Exception e)
        {
            this._logger.LogError("Exception while setting up stream. {Exception}", e);
        }
    }

    /// <summary>
    /// Owns the stream and disposes it when the session ends, whether it finished, failed or was
    /// cancelled.
    /// </summary>
    private async Task OnNamedPipeClientConnectedAsync(Stream stream, int clientId)
    {
        await using (stream)
        {
            try
            {
                this._logger.LogInformation("Connection request #{Id} received. Spinning off an async Task to cater to requests.", clientId);
                var jsonRpc = new StreamJsonRpc.JsonRpc(new NullTerminatedMessageHandler(stream, stream));
                // Throws InvalidOperationException if T is not registered; the catch below logs it
                // and the stream is still disposed.
                var target = this._services.GetRequiredService<T>();
                this._logger.LogInformation("Connecting Rpc Target #{owner}", target?.GetHashCode().ToString());
                jsonRpc.AddLocalRpcTarget(target ?? throw new InvalidOperationException());
                jsonRpc.StartListening();
                // The registration is removed when this session ends, so finished connections
                // leave no callback on the token.
                using var registration = this._token.Register(() =>
                {
                    this._logger.LogInformation("Connection #{Id} terminated by cancellation token.", clientId);
                    // Disposing the JsonRpc ends the session, which lets the await on Completion
                    // below return.
                    jsonRpc.Dispose();
                });
                this._logger.LogInformation("JSON-RPC listener attached to #{Id}. Waiting for requests...", clientId);
                jsonRpc.Disconnected += (sender, args) =>
                {
                    this._logger.LogInformation("Connection #{Id} on #{owner} disconnected.", clientId, target?.GetHashCode().ToString());
                    // Each connection's own target is disposed here, which is why T must implement
                    // IDisposable.
                    target?.Dispose();
                };
                // Keeps the stream open until the session ends through disconnect, error or the
                // cancellation callback above.
                await jsonRpc.Completion;
                this._logger.LogInformation("Connection #{Id} on #{owner} terminated.", clientId, target?.GetHashCode().ToString());
            }
            catch (OperationCanceledException)
            {
                this._logger.LogInformation("Stream was cancelled");
            }
            catch (Exception e)
            {
                this._logger.LogError("Exception in stream. {Exception}", e);
            }
        }
    }
}
