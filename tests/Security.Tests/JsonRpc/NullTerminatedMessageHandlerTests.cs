/*
 * Checks the JSON-RPC framing: each message is UTF-16 big-endian JSON with no byte-order mark,
 * ended by two zero bytes. It covers a round trip between two handlers on a duplex pair and the
 * raw bytes one end writes. It also covers reads that skip empty frames, split only on character
 * boundaries and fail on a frame cut short.
 */
using System.Text;
using Nerdbank.Streams;
using StreamJsonRpc.Protocol;
using Torderel.CalvaNor.JsonRpc;

namespace Security.Tests.JsonRpc;

public class NullTerminatedMessageHandlerTests
{
    private class Calculator
    {
        public int Add(int a, int b) => a + b;
    }

    /// <summary>
    /// Appends the two zero bytes that end a frame.
    /// </summary>
    private static byte[] Frame(string json) => [.. Encoding.BigEndianUnicode.GetBytes(json), 0, 0];

    [Fact]
    public async Task Call_FromOneEnd_IsAnsweredByTheTargetOnTheOther()
    {
        var (serverStream, clientStream) = FullDuplexStream.CreatePair();
        using var server = new StreamJsonRpc.JsonRpc(new NullTerminatedMessageHandler(serverStream, serverStream));
        server.AddLocalRpcTarget(new Calculator());
        server.StartListening();
        using var client = new StreamJsonRpc.JsonRpc(new NullTerminatedMessageHandler(clientStream, clientStream));
        client.StartListening();

        Assert.Equal(5, await client.InvokeAsync<int>("Add", 2, 3));
    }

    [Fact]
    public async Task Write_SendsUtf16BigEndianWithoutBom_EachMessageEndedByTwoZeroBytes()
    {
        // The raw end is read directly, to see the exact bytes the handler writes.
        var (rawStream, clientStream) = FullDuplexStream.CreatePair();
        using var client = new StreamJsonRpc.JsonRpc(new NullTerminatedMessageHandler(clientStream, clientStream));
        client.StartListening();
        await client.NotifyAsync("First");
        await client.NotifyAsync("Second");

        var bytes = new List<byte>();
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Keeps reading until two NUL characters have arrived, one per notification.
        while (Encoding.BigEndianUnicode.GetString([.. bytes]).Count(c => c == '\0') < 2)
        {
            bytes.AddRange(buffer.Take(await rawStream.ReadAsync(buffer, timeout.Token)));
        }

        var frames = Encoding.BigEndianUnicode.GetString([.. bytes]).Split('\0');
        // 0x00 followed by '{' is the big-endian code unit for '{', with no byte-order mark in
        // front.
        Assert.Equal([0x00, (byte)'{'], bytes.Take(2));
        // Splitting on NUL leaves an empty piece after the last terminator.
        Assert.Equal(["First", "Second", null], frames.Select(f => f == "" ? null
            : System.Text.Json.JsonDocument.Parse(f).RootElement.GetProperty("method").GetString()));
    }

    [Fact]
    public async Task Read_SkipsEmptyFrames_SplitsOnCharacterBoundaries_AndRefusesATruncatedFrame()
    {
        // "\u0100\"" is 01 00 00 22: two zero bytes across a character boundary end no frame.
        var ping = Frame("{\"jsonrpc\":\"2.0\",\"method\":\"Ping\",\"params\":[\"\u0100\"]}");
        // The leading pair of zero bytes is an empty frame, which is skipped.
        var handler = new NullTerminatedMessageHandler(Stream.Null, new MemoryStream([0, 0, .. ping]));
        var request = Assert.IsAssignableFrom<JsonRpcRequest>(await handler.ReadAsync(CancellationToken.None));
        Assert.Equal(("Ping", 1), (request.Method, request.ArgumentCount));
        // After the only frame, the end of the stream gives null.
        Assert.Null(await handler.ReadAsync(CancellationToken.None));

        // Without its terminator the frame never ends, and reaching the end of the stream throws.
        var truncated = new NullTerminatedMessageHandler(Stream.Null, new MemoryStream(ping[..^2]));
        await Assert.ThrowsAsync<EndOfStreamException>(async () => await truncated.ReadAsync(CancellationToken.None));
    }
}
