using System;

namespace Torderel.CalvaNor.NamedPipe;

/// <summary>
/// Event data for one complete pipe message, decoded as UTF-8 text.
/// </summary>
public class MessageReceivedEventArgs(string message, int clientId) : EventArgs
{
    /// <summary>
    /// Gets the message send by the server.
    /// </summary>
    public string Message { get; } = message;

    /// <summary>
    /// Gets the client identifier.
    /// </summary>
    public int ClientId { get; } = clientId;
}
