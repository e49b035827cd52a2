/*
 * Builds a localized message for a smart card error from a resource dictionary. Resolve picks a
 * base text from the error reason, and for PIN errors it also uses the action that was running.
 * When the error carries a count of remaining attempts, it appends a second sentence. Every lookup
 * goes through Tr, which fills in arguments or marks a missing resource. Reasons and action
 * combinations that are not listed throw instead of producing text.
 */
using System;
using System.Windows;
using Torderel.CalvaNor.CredentialUi.Contract;

namespace Torderel.CalvaNor.CredentialUi;

internal class SmartCardErrorTextResolver(ResourceDictionary stringResources)
{
    public string Resolve(SmartCardAction state, SmartCardError smartCardError)
    {
        var text = GetErrorTextFromReason(state, smartCardError.Reason);
        // A count is appended only when present, so a null count leaves just the reason text; a
        // count of 1 adds a space plus AttemptsRemaining formatted with 1 and the singular word.
        if (smartCardError.RemainingAttempts.HasValue)
        {
            text += $" {GetErrorTextFromRemainingAttempts(smartCardError.RemainingAttempts.Value)}";
        }

        return text;
    }

    private string GetErrorTextFromReason(SmartCardAction state, SmartCardErrorReason reason)
    {
        return reason switch
        {
            SmartCardErrorReason.PinInvalid => GetErrorTextReasonPinInvalid(state),
            SmartCardErrorReason.PinInvalidLength => GetErrorTextReasonPinInvalidLength(state),
            SmartCardErrorReason.PinsNotMatching => Tr("ErrorPinsNotMatching"),
            SmartCardErrorReason.Timeout => Tr("ErrorTimeout"),
            SmartCardErrorReason.Unknown => Tr("ErrorSmartCardCode"),
            _ => throw new NotImplementedException($"Reason {reason} for smart card error is not implemented."),
        };
    }

    private string GetErrorTextReasonPinInvalid(SmartCardAction state)
    {
        // The same PinInvalid reason maps to three resource keys, one per group of actions: enter
        // or change, initialize, and unblock, each in its normal and external variant.
        return state switch
        {
            SmartCardAction.PinEnter or
                SmartCardAction.PinChange or
                SmartCardAction.PinEnterExternally or
                SmartCardAction.PinChangeExternally => Tr("ErrorPinRemaining"),

            SmartCardAction.InitializePin or
                SmartCardAction.InitializePinExternally => Tr("ErrorTransportPinRemaining"),

            SmartCardAction.UnblockPin or
                SmartCardAction.UnblockPinExternally => Tr("ErrorPukRemaining"),

            _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Invalid state for GetErrorTextReasonPinInvalid")
        };
    }

    private string GetErrorTextReasonPinInvalidLength(SmartCardAction state)
    {
        // Only the four external actions have a length message; the others throw. The lengths from
        // SmartCardPinConstants are format arguments in the order listed, so the resource
        // placeholders must follow that order.
        return state switch
        {
            SmartCardAction.PinEnterExternally => Tr("ErrorPinEnterExternallyInvalidLength", SmartCardPinConstants.PinLenMin, SmartCardPinConstants.PinLenMax),
            SmartCardAction.PinChangeExternally => Tr("ErrorPinChangeExternallyInvalidLength", SmartCardPinConstants.PinLenMin, SmartCardPinConstants.PinLenMax),
            SmartCardAction.InitializePinExternally => Tr("ErrorInitializePinExternallyInvalidLength", SmartCardPinConstants.TransportPinLen, SmartCardPinConstants.PinLenMin, SmartCardPinConstants.PinLenMax),
            SmartCardAction.UnblockPinExternally => Tr("ErrorUnblockPinExternallyInvalidLength", SmartCardPinConstants.PukLen, SmartCardPinConstants.PinLenMin, SmartCardPinConstants.PinLenMax),

            _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Invalid state for GetErrorTextReasonPinInvalidLength")
        };
    }

    private string GetErrorTextFromRemainingAttempts(uint remainingAttempts)
    {
        // Only exactly 1 takes the singular word; 0 and every value above 1 take the plural.
        var attempts = remainingAttempts == 1 ? Tr("AttemptsSingular") : Tr("AttemptsPlural");
        return Tr("AttemptsRemaining", remainingAttempts, attempts);
    }

    private string Tr(string strKey, params object[] args)
    {
        // A missing key or a non-string value yields "!!! " plus the key, so a gap in the
        // resources shows on screen instead of throwing.
        if (stringResources[strKey] is not string str)
            return "!!! " + strKey;

        // Without arguments the raw string is returned and string.Format is not called, so braces
        // in such texts are not treated as placeholders.
        return args.Length == 0 ? str : string.Format(str, args);
    }
}
