using System;

namespace Torderel.CalvaNor.NamedPipe;

/// <summary>
/// Event data raised by the server once a waiting pipe instance has accepted a client.
/// </summary>
public class ClientConnectedEventArgs(int clientId) : EventArgs
{
    /// <summary>
    /// Gets the client identifier that connected to the server.
    /// </summary>
    public int ClientId { get; } = clientId;
}
