using System;
using System.Threading.Tasks;

namespace Torderel.CalvaNor.NamedPipe.Contracts;

/// <summary>
/// A generic interface for a server that launches a pipe to which clients can connect for two-directional communication. Encapsulates all funtionality that may be needed for a server object.
/// </summary>
/// <remarks>
/// On Windows, the equivalent endpoint would be the <see cref="System.IO.Pipes.NamedPipeServerStream"/>.
/// </remarks>
public interface IServer : IPcConnection
{
    /// <summary>
    /// Prepares the pipe to begin listening to clients.
    /// </summary>
    /// <remarks>
    /// On Windows, the equivalent endpoints method would be the <see cref="System.IO.Pipes.NamedPipeServerStream.WaitForConnectionAsync"/>-method.
    /// </remarks>
    /// <returns>A Task that may be awaited.</returns>
    Task Start();

    /// <summary>
    /// Stops the pipe from listening clients.
    /// </summary>
    /// <returns>A task that may be awaited.</returns>
    Task Stop();

    /// <summary>
    /// Writes the specified string to the pipe.
    /// </summary>
    /// <param name="message">The message to send to the client.</param>
    /// <param name="clientId">Id of the client connection to send message to.</param>
    /// <returns>A task that may be awaited.</returns>
    Task Send(string message, int clientId);

    /// <summary>
    /// Occurs when the server is starting to listen for client connections.
    /// </summary>
    event EventHandler ServerStarted;

    /// <summary>
    /// Occurs when the server has stopped listening for client connections.
    /// </summary>
    event EventHandler ServerStopped;

    /// <summary>
    /// Occurs when a new client has connected to the server.
    /// </summary>
    event EventHandler<ClientConnectedEventArgs> ClientConnected;
}
