/*
 * Checks that NamedPipeClient.Connect throws when the server end of the pipe runs in byte mode.
 * The server starts waiting first, and the client then connects and fails.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.CalvaNor.NamedPipe;

namespace Security.Tests.NamedPipe;

public class NamedPipeClientTests
{
    [Fact]
    public async Task Connect_ReportsAConnectionThatCannotReadMessages()
    {
        var name = "security-tests-" + Guid.NewGuid().ToString("N");
        // A byte-mode pipe: the client's switch to message reads fails on it.
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var waiting = server.WaitForConnectionAsync();
        using var client = new NamedPipeClient(NullLogger.Instance, name);

        await Assert.ThrowsAnyAsync<Exception>(client.Connect);
        // The wait completes only once the client has opened the pipe, so the exception came after
        // the connection was made, not in place of it.
        await waiting;
    }
}
