using System;

namespace Torderel.CalvaNor.NamedPipe.Contracts;

/// <summary>
/// A service interface that describes instantiation, namespace-level access and disposal of named pipe client and server objects.
/// </summary>
/// <remarks>
/// On Windows its internal <see cref="NamedPipeClient"/> object is a wrap around <see cref="System.IO.Pipes.NamedPipeClientStream"/>.
/// In the same way the internal <see cref="NamedPipeServer"/> object is a wrap around <see cref="System.IO.Pipes.NamedPipeServerStream"/>.
/// </remarks>
public interface INamedPipeCommNetService : IDisposable
{
    /// <summary>
    /// Gets an instance of a named pipe server object if it exists. If not, creates an instance of it.
    /// </summary>
    /// <param name="pipeName">A pipe name string that uniquely identifies the name-space in which a pipe server needs to be started.</param>
    /// <param name="pipeBufferSize">The maximum length of messages exchaned with the pipe.</param>
    /// <param name="interProcessAccess">Specifies the boundaries of communication for the desired configuration.</param>
    /// <returns>An instance of a named pipe server object.</returns>
    NamedPipeServer CreateOrGetServer(string pipeName, int pipeBufferSize = NamedPipeServer.DefaultBufferSize, InterProcessAccess interProcessAccess = NamedPipeServer.DefaultInterProcessAccess);

    /// <summary>
    /// Gets an instance of a named pipe client object if it exists. If not, creates an instance of it.
    /// </summary>
    /// <param name="pipeName">A pipe name string that uniquely identifies the name-space in which a pipe server runs.</param>
    /// <returns>An instance of a named pipe client object.</returns>
    NamedPipeClient CreateOrGetClient(string pipeName);

    /// <summary>
    /// Disposes the server in the pipe communication network.
    /// </summary>
    /// <param name="pipeName">A pipe name string that uniquely identifies the name-space in which a pipe server runs.</param>
    void RemoveServer(string pipeName);

    /// <summary>
    /// Disposes the client in the pipe communication network.
    /// </summary>
    /// <param name="pipeName">A pipe name string that uniquely identifies the name-space in which a pipe server runs.</param>
    void RemoveClient(string pipeName);
}
