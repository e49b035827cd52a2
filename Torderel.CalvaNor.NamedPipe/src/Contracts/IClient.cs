using System;
using System.Threading.Tasks;

namespace Torderel.CalvaNor.NamedPipe.Contracts;

/// <summary>
/// A generic interface for a client attempting to connect to a <see cref="IServer"/>. Encapsulates all funtionality that may be needed for a client object.
/// </summary>
/// <remarks>
/// On Windows, the equivalent endpoint would be the <see cref="System.IO.Pipes.NamedPipeClientStream"/>.
/// </remarks>
public interface IClient : IPcConnection
{
    /// <summary>
    /// Opens the named pipe that is used for communication.
    /// </summary>
    /// <remarks>
    /// On Windows, the equivalent endpoint's method would be the <see cref="System.IO.Pipes.NamedPipeClientStream.ConnectAsync()"/>-method.
    /// </remarks>
    /// <returns>A task that may be awaited.</returns>
    Task Connect();

    /// <summary>
    /// Writes the specified string to the pipe.
    /// </summary>
    /// <param name="message">The message to send to the server.</param>
    /// <returns>A task that may be awaited.</returns>
    Task Send(string message);

    /// <summary>
    /// Occurs when the client has connected to the server successfully.
    /// </summary>
    event EventHandler ConnectedToServer;

    /// <summary>
    /// Occurs when the client is preparing connection with server.
    /// </summary>
    event EventHandler ClientStarted;
}
