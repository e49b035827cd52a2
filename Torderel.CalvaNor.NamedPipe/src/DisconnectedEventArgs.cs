using System;

namespace Torderel.CalvaNor.NamedPipe;

/// <summary>
/// Event data raised when the read loop for a client ends for any reason.
/// </summary>
public class DisconnectedEventArgs(int clientId) : EventArgs
{
    /// <summary>
    /// Gets the client identifier that has disconnected.
    /// </summary>
    public int ClientId { get; } = clientId;
}
