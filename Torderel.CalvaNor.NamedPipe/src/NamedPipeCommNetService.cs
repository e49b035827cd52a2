/*
 * Keeps at most one NamedPipeServer and one NamedPipeClient per pipe name, each in its own
 * dictionary keyed by that name. CreateOrGet methods hand back the stored instance or build, store
 * and return a new one, while Remove methods dispose an instance before dropping its entry.
 * Dispose runs the Remove methods over every stored name, clients before servers, and only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torderel.CalvaNor.NamedPipe.Contracts;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.NamedPipe;

public class NamedPipeCommNetService : INamedPipeCommNetService
{
    private readonly ILogger<NamedPipeCommNetService> _logger;
    private bool _isDisposed;
    /// <summary>
    /// Both dictionaries stay null until the first CreateOrGet call, so the Remove methods and
    /// Dispose check for null first.
    /// </summary>
    private Dictionary<string, NamedPipeServer> _serverCollection;
    private Dictionary<string, NamedPipeClient> _clientCollection;

    public NamedPipeCommNetService(ILogger<NamedPipeCommNetService> logger)
    {
        _logger = logger;
        _logger.LogInformation("Constructor");
    }

    /// <inheritdoc />
    public NamedPipeServer CreateOrGetServer(string pipeName, int pipeBufferSize = NamedPipeServer.DefaultBufferSize, InterProcessAccess interProcessAccess = NamedPipeServer.DefaultInterProcessAccess)
    {
        _logger.LogInformation("CreateOrGetServer" + pipeName);
        _serverCollection ??= new Dictionary<string, NamedPipeServer>();

        // A stored server is returned as it is, so later size and access arguments are ignored:
        // CreateOrGetServer("a", 2048) after CreateOrGetServer("a") returns the server built with
        // 1024.
        if (_serverCollection.TryGetValue(pipeName, out var existingServer))
        {
            return existingServer;
        }

        // Building the server only stores its settings; it listens once Start is called.
        var server = new NamedPipeServer(_logger, pipeName, pipeBufferSize, interProcessAccess);
        _serverCollection.Add(pipeName, server);
        return server;
    }

    /// <inheritdoc />
    public NamedPipeClient CreateOrGetClient(string pipeName)
    {
        _logger.LogInformation("CreateOrGetClient" + pipeName);
        _clientCollection ??= new Dictionary<string, NamedPipeClient>();

        if (_clientCollection.TryGetValue(pipeName, out var existingClient))
        {
            return existingClient;
        }

        var client = new NamedPipeClient(_logger, pipeName);
        _clientCollection.Add(pipeName, client);
        return client;
    }

    /// <inheritdoc />
    public void RemoveServer(string pipeName)
    {
        _logger.LogInformation("RemoveServer" + pipeName);
        if (_serverCollection == null)
        {
            return;
        }

        if (!_serverCollection.TryGetValue(pipeName, out var server))
        {
            return;
        }

        // An unknown name is a no-op; a known one is disposed before its entry is removed.
        server.Dispose();
        _serverCollection.Remove(pipeName);
    }

    /// <inheritdoc />
    public void RemoveClient(string pipeName)
    {
        _logger.LogInformation("RemoveClient" + pipeName);
        if (_clientCollection == null)
        {
            return;
        }

        if (!_clientCollection.TryGetValue(pipeName, out var client))
        {
            return;
        }

        client.Dispose();
        _clientCollection.Remove(pipeName);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _logger.LogInformation("Dispose");
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
        {
            return;
        }

        if (disposing)
        {
            if (_clientCollection != null)
            {
                // The keys are copied with ToList because RemoveClient deletes entries, and
                // changing a Dictionary while enumerating it throws.
                foreach (var pipeName in _clientCollection.Keys.ToList())
                {
                    RemoveClient(pipeName);
                }
            }

            if (_serverCollection != null)
            {
                foreach (var pipeName in _serverCollection.Keys.ToList())
                {
                    RemoveServer(pipeName);
                }
            }
        }

        // The flag makes any later Dispose call return at once.
        _isDisposed = true;
    }
}
