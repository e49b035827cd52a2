/*
 * Exercises the smart-card PIN dialog session manager with a recording dialog in place of the real
 * one. One test talks to the RPC server over a duplex stream pair with null-terminated framing and
 * checks what Begin and End return. The others call the manager directly, using plain objects as
 * caller identities. One caller owns the session until it calls End. Other callers are cancelled
 * at once, or, when they wait for the owner's action, bring the owner's dialog forward and are
 * released after the owner ends.
 */
using System.Collections.Concurrent;
using System.Security;
using Microsoft.Extensions.DependencyInjection;
using Nerdbank.Streams;
using Newtonsoft.Json.Linq;
using Torderel.CalvaNor.CredentialUi.Contract;
using Torderel.CalvaNor.Host.CredentialUiPlugin.Contract;
using Torderel.CalvaNor.Host.CredentialUiPlugin.Services;
using Torderel.CalvaNor.JsonRpc;

namespace Security.Tests.CredentialUiPlugin;

public class SmartCardCredentialUiSessionTests
{
    /// <summary>The PIN dialog as the session manager sees it; Begin waits for Hold when set.</summary>
    private class Ui : ISmartCardCredentialUi
    {
        /// <summary>
        /// A concurrent queue, because the waiter test calls into the dialog from a pool thread
        /// while the test thread polls the log.
        /// </summary>
        public readonly ConcurrentQueue<string> Calls = new();
        public TaskCompletionSource? Hold;

        public async Task<(SmartCardAction? Action, SecureString? CurrentPin, SecureString? NewPin, string Locale, uint? Codepage)> Begin(
            SmartCardAction action, SmartCardActionArgs? args = null, bool waitForUserAction = true)
        {
            Calls.Enqueue($"Begin {action} {waitForUserAction}");
            if (Hold != null)
                await Hold.Task;
            // Echoes the requested action with no PINs and a fixed locale and code page, which the
            // RPC test expects back.
            return (action, null, null, "de-DE", 1252);
        }

        /// <summary>
        /// No test expects Retry to reach the dialog; a call here would surface as
        /// NotSupportedException.
        /// </summary>
        public Task<(SmartCardAction? Action, SecureString? CurrentPin, SecureString? NewPin, string Locale, uint? Codepage)> Retry(
            SmartCardError error, bool waitForUserAction = true) => throw new NotSupportedException();

        public Task End()
        {
            Calls.Enqueue("End");
            return Task.CompletedTask;
        }

        public void BringToFront() => Calls.Enqueue("BringToFront");
    }

    /// <summary>
    /// The manager is a singleton, so every caller and every RPC server instance shares one session
    /// state; the RPC server is transient.
    /// </summary>
    private static ServiceProvider Services(Ui ui) => new ServiceCollection()
        .AddLogging()
        .AddSingleton<ISmartCardCredentialUi>(ui)
        .AddSingleton<ISmartCardCredentialUiSessionManager, SmartCardCredentialUiSessionManager>()
        .AddTransient<ISmartCardCredentialUiRpcServer, SmartCardCredentialUiRpcServer>()
        .BuildServiceProvider();

    [Fact]
    public async Task BeginAndEnd_OverJsonRpc_ShowTheDialog_AndAnswerActionLocaleAndCodePage()
    {
        var ui = new Ui();
        using var services = Services(ui);
        // Each end reads and writes its own stream of the pair, so client and server talk in
        // memory.
        var (serverStream, clientStream) = FullDuplexStream.CreatePair();
        using var server = new StreamJsonRpc.JsonRpc(new NullTerminatedMessageHandler(serverStream, serverStream));
        server.AddLocalRpcTarget(services.GetRequiredService<ISmartCardCredentialUiRpcServer>());
        server.StartListening();
        using var client = new StreamJsonRpc.JsonRpc(new NullTerminatedMessageHandler(clientStream, clientStream));
        client.StartListening();

        var pinEnter = await client.InvokeAsync<JObject>("Begin", SmartCardAction.PinEnter, new SmartCardActionArgs(RemainingAttempts: 2));
        // The external action also carries a code page in its arguments.
        var external = await client.InvokeAsync<JObject>("Begin", SmartCardAction.PinEnterExternally, new SmartCardActionArgs(PinEncodingCodePage: 65001));

        // The locale comes back as TransactionText and the dialog's code page as ResultCodePage,
        // and Pins is null because the dialog returned no PINs.
        Assert.Equal(("PinEnter", null, "de-DE", 1252), ((string?)pinEnter["ExitAction"], pinEnter["Pins"], (string?)pinEnter["TransactionText"], (int)pinEnter["ResultCodePage"]!));
        // For the external action, the code page from the arguments is returned instead of the
        // dialog's value.
        Assert.Equal(("PinEnterExternally", 65001), ((string?)external["ExitAction"], (int)external["ResultCodePage"]!));
        Assert.Equal(0, await client.InvokeAsync<int>("End"));
        // The external action reaches the dialog with waitForUserAction false, the ordinary one
        // with true.
        Assert.Equal(["Begin PinEnter True", "Begin PinEnterExternally False", "End"], ui.Calls);
    }

    [Fact]
    public async Task OtherCallers_AreCancelledAndRefused_WhileTheOwnerHoldsTheSession()
    {
        // Hold keeps the owner's Begin pending, so the session stays open during the other
        // callers' attempts.
        var ui = new Ui { Hold = new() };
        using var services = Services(ui);
        var manager = services.GetRequiredService<ISmartCardCredentialUiSessionManager>();
        object owner = new(), other = new();

        var running = manager.Begin(owner, SmartCardAction.PinEnter);

        // The owner may not start a second Begin while its first one is still running.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.Begin(owner, SmartCardAction.PinChange));
        // A waiting caller whose list does not include the owner's current action is cancelled at
        // once.
        Assert.Equal(SmartCardAction.User_SC_Cancel, (await manager.Begin(other, SmartCardAction.PinEnter, new(WaitForActions: ["PinChange", "NoAction"]))).exitAction);
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.Retry(other, new SmartCardError(SmartCardErrorReason.PinInvalid)));
        Assert.False(manager.End(other));
        Assert.False(manager.TryOpenSession(other));

        ui.Hold.SetResult();
        Assert.Equal(SmartCardAction.PinEnter, (await running).exitAction);
        Assert.True(manager.End(owner));
        // Only the owner's Begin and End reached the dialog; none of the refused calls did.
        Assert.Equal(["Begin PinEnter True", "End"], ui.Calls);
    }

    [Fact]
    public async Task Waiter_BringsTheOwnersDialogForward_AndGetsBringToFrontAfterTheOwnersEnd()
    {
        var ui = new Ui();
        using var services = Services(ui);
        var manager = services.GetRequiredService<ISmartCardCredentialUiSessionManager>();
        object owner = new(), waiter = new();
        // The owner's Begin completes at once here, but the session stays open until End.
        await manager.Begin(owner, SmartCardAction.PinEnter);

        // PinEnter matches the owner's action, so this caller waits; Task.Run lets the test keep
        // polling while Begin blocks.
        var waiting = Task.Run(() => manager.Begin(waiter, SmartCardAction.PinChange, new(WaitForActions: ["PinEnter"])));
        // BringToFront on the dialog shows the waiter has been registered, and the extra delay
        // then shows it stays blocked.
        while (!ui.Calls.Contains("BringToFront"))
            await Task.Delay(10);
        await Task.Delay(100);
        Assert.False(waiting.IsCompleted);

        Assert.True(manager.End(owner));
        // The waiter is released with BringToFront as its exit action and no PINs.
        Assert.Equal((SmartCardAction.BringToFront, null), ((await waiting).exitAction, (await waiting).pins));
        // With the owner gone, the waiter can open its own session.
        Assert.True(manager.TryOpenSession(waiter));
    }
}
