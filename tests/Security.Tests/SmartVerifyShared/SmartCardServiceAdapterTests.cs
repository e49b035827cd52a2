/*
 * Tests SmartCardServiceAdapter on top of the test's SoftwareCard and a CountingTimeout. The first
 * test walks AuthenticateAsync through success, a timeout, multiple certificates, a failed PIN and
 * a user-name failure. It checks how each card response maps to the result and to IsAuthenticated.
 * The second raises card and reader events and checks IsSmartCardInserted and IsKeyPadReader, and
 * that every card event ends the session.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services;
using Torderel.Security.SmartVerify.SmartCard.Contract;

namespace Security.Tests.SmartVerifyShared;

public class SmartCardServiceAdapterTests
{
    [Fact]
    public async Task AuthenticateAsync_MapsTheCardsResponses_ToTheLoginViewsStates()
    {
        var card = new SoftwareCard();
        var timeout = new CountingTimeout();
        ISmartCardServiceAdapter adapter = new SmartCardServiceAdapter(NullLogger<SmartCardServiceAdapter>.Instance, card, timeout);

        var success = await adapter.AuthenticateAsync("1234".ToSecureString());
        Assert.Equal(AuthenticateResult.ErrorStateEnum.Successful, success.ErrorState);
        Assert.True(adapter.IsAuthenticated);
        // Success takes the serial number from the card's certificate, fills UserName and starts
        // the timeout once.
        Assert.Equal((card.Certificate.SerialNumber, "Erika Mustermann", 1), (adapter.SerialNumber, adapter.UserName, timeout.Starts));

        // Firing the timeout ends the authenticated session.
        timeout.TimeOut();
        Assert.False(adapter.IsAuthenticated);

        var certificates = new X509Certificate2Collection { card.Certificate, new SoftwareCard().Certificate };
        // The next card response is overridden; both certificates come through in the result, so
        // Count is 2.
        card.NextAuthenticateResponse = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.MultipleAuthenticationCertificates, null, certificates);
        var notUnique = await adapter.AuthenticateAsync("1234".ToSecureString());
        Assert.Equal((AuthenticateResult.ErrorStateEnum.MultipleAuthenticationCertificates, 2), (notUnique.ErrorState, notUnique.Certificates!.Count));

        // The card's exception message reaches the result as SmartCardExceptionMessage.
        card.NextAuthenticateResponse = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.Exception, false, new InvalidOperationException("PIN falsch"), null);
        var invalidPin = await adapter.AuthenticateAsync("0000".ToSecureString());
        Assert.Equal((AuthenticateResult.ErrorStateEnum.Exception, "PIN falsch"), (invalidPin.ErrorState, invalidPin.SmartCardExceptionMessage));

        // With no override and the user-name lookup set to fail, the result is UserNameFailure and
        // the session is not authenticated.
        card.NextAuthenticateResponse = null;
        card.UserNameState = UserNameResponse.ErrorStateEnum.NoAuthenticationCertificate;
        Assert.Equal(AuthenticateResult.ErrorStateEnum.UserNameFailure, (await adapter.AuthenticateAsync("1234".ToSecureString())).ErrorState);
        Assert.False(adapter.IsAuthenticated);
    }

    [Fact]
    public async Task CardAndReaderEvents_SetInsertedAndKeyPad_AndEndTheSession()
    {
        var card = new SoftwareCard();
        ISmartCardServiceAdapter adapter = new SmartCardServiceAdapter(NullLogger<SmartCardServiceAdapter>.Instance, card, new CountingTimeout());

        var inserted = new Dictionary<SmartCardState, bool>();
        foreach (var state in new[] { SmartCardState.Inserted, SmartCardState.Removed, SmartCardState.Changed, SmartCardState.StateUnknown, SmartCardState.Terminated })
        {
            // Authenticating before each event makes the session's end visible for every state.
            await adapter.AuthenticateAsync("1234".ToSecureString());
            card.Raise(state);
            Assert.False(adapter.IsAuthenticated);
            inserted[state] = adapter.IsSmartCardInserted;
        }
        // Inserted and Changed leave the card present, while Removed, StateUnknown and Terminated
        // mark it absent.
        Assert.Equal(new[] { true, false, true, false, false }, inserted.Values);

        var keyPad = new List<bool>();
        foreach (var mode in new[] { KeyboardMode.ExternalPin, KeyboardMode.InternalPin, KeyboardMode.ExternalPin, KeyboardMode.StateUnknown })
        {
            card.Raise(mode);
            keyPad.Add(adapter.IsKeyPadReader);
        }
        // Only ExternalPin counts as a keypad reader; InternalPin and StateUnknown do not.
        Assert.Equal(new[] { true, false, true, false }, keyPad);
    }
}
