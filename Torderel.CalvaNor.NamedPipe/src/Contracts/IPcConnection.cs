using System;

namespace Torderel.CalvaNor.NamedPipe.Contracts;

/// <summary>
/// A generic interface that acts as a network named pipe endpoint. Encapsulates all functionality that may be needed for a connected entity.
/// </summary>
/// <remarks>
/// On Windows, the equivalents of this could be <see cref="System.IO.Pipes.NamedPipeClientStream"/> and <see cref="System.IO.Pipes.NamedPipeServerStream"/>.
/// </remarks>
public interface IPcConnection : IDisposable
{
    /// <summary>
    /// Occurs when the client has been disconnected from the server.
    /// </summary>
    event EventHandler<DisconnectedEventArgs> Disconnected;

    /// <summary>
    /// Occurs when the server has received a message from a client.
    /// </summary>
    event EventHandler<MessageReceivedEventArgs> MessageReceived;
}
