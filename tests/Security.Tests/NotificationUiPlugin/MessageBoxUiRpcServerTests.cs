/*
 * Drives MessageBoxUiRpcServer over a real JSON-RPC connection. Two StreamJsonRpc endpoints share
 * an in-memory duplex stream pair with null-terminated framing. The server endpoint exposes the
 * RPC server and the client endpoint calls its methods by name. A recording fake of IMessageBoxUi
 * stands behind the server, so the test checks both what reached the UI and which answer came
 * back.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Nerdbank.Streams;
using Torderel.CalvaNor.Host.NotificationUiPlugin.Services;
using Torderel.CalvaNor.JsonRpc;
using Torderel.CalvaNor.NotificationUi.Contract;

namespace Security.Tests.NotificationUiPlugin;

public class MessageBoxUiRpcServerTests
{
    /// <summary>The message box as the RPC server sees it: records each call and answers as told.</summary>
    private class Ui : IMessageBoxUi
    {
        /// <summary>
        /// One formatted string per call, in call order; the test compares the whole list at the
        /// end.
        /// </summary>
        public readonly List<string> Calls = new();

        public MessageBoxResult Show(string? text, string? caption = null, string? subCaption = null, MessageBoxButtons? buttons = null,
            MessageBoxIcon? icon = null, LinkConfig[]? links = null, nint? hWndParent = null)
        {
            // Records only the first link's ActionUri and leaves out subCaption. A null handle
            // formats as an empty string, which leaves a trailing space.
            Calls.Add($"Show {text} {caption} {buttons} {icon} {links?[0].ActionUri} {hWndParent}");
            // Fixed answers, one per method, so the test can see that the result travels back as
            // its enum name.
            return MessageBoxResult.Yes;
        }

        public MessageBoxResult ShowCustomOkCancel(string? text, string? okButtonText, string? caption = null, string? subCaption = null,
            string? cancelButtonText = null, MessageBoxIcon? icon = null, LinkConfig[]? links = null, nint? hWndParent = null)
        {
            Calls.Add($"ShowCustomOkCancel {text} {okButtonText} {cancelButtonText} {hWndParent}");
            return MessageBoxResult.Cancel;
        }

        public void Dispose() => Calls.Add("Dispose");
    }

    [Fact]
    public async Task Show_OverJsonRpc_HandsOnTheWindowHandle_AndAnswersTheResultName()
    {
        var ui = new Ui();
        var (serverStream, clientStream) = FullDuplexStream.CreatePair();
        var rpcServer = new MessageBoxUiRpcServer(NullLogger<MessageBoxUiRpcServer>.Instance, ui);
        // Both ends use the same handler type, so the framing matches. Each end reads and writes
        // on its own half of the pair.
        using (var server = new StreamJsonRpc.JsonRpc(new NullTerminatedMessageHandler(serverStream, serverStream)))
        using (var client = new StreamJsonRpc.JsonRpc(new NullTerminatedMessageHandler(clientStream, clientStream)))
        {
            server.AddLocalRpcTarget(rpcServer);
            server.StartListening();
            client.StartListening();

            // Arguments go by position in Show's parameter order: text, caption, subCaption
            // (null), buttons, icon, links, hWndParent. The handle is sent as 4711UL and is
            // recorded as 4711.
            var shown = await client.InvokeAsync<string>("Show", "Text", "Titel", null, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                new[] { new LinkConfig("Hilfe", "https://example.test/") }, 4711UL);
            // Positions: text, okButtonText, caption and subCaption (both null), cancelButtonText
            // "Zurück", then null icon, links and handle. This yields "ShowCustomOkCancel Text
            // Weiter Zurück " with a trailing space.
            var custom = await client.InvokeAsync<string>("ShowCustomOkCancel", "Text", "Weiter", null, null, "Zurück", null, null, null);

            Assert.Equal(("Yes", "Cancel"), (shown, custom));
        }
        // Disposed twice, yet the expected list holds a single "Dispose", so the second call must
        // not reach the UI again.
        rpcServer.Dispose();
        rpcServer.Dispose();

        Assert.Equal(["Show Text Titel YesNo Question https://example.test/ 4711", "ShowCustomOkCancel Text Weiter Zurück ", "Dispose"], ui.Calls);
    }
}
