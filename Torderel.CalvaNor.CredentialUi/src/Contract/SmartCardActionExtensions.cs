/*
 * Sorts SmartCardAction values into external PIN steps and external prologue steps;
 * IsExternalAction is true for either.
 */
#nullable enable

namespace Torderel.CalvaNor.CredentialUi.Contract;

public static class SmartCardActionExtensions
{
    public static bool IsExternalPinAction(this SmartCardAction action) => 
        action is SmartCardAction.PinEnterExternally or
            SmartCardAction.PinChangeExternally or
            SmartCardAction.InitializePinExternally or
            SmartCardAction.UnblockPinExternally;

    /// <summary>
    /// Only the initialize and unblock flows have an external prologue, so PinEnterExternally gives
    /// false here but true from IsExternalPinAction.
    /// </summary>
    public static bool IsExternalPrologueAction(this SmartCardAction action) =>
        action is SmartCardAction.InitializePinExternallyPrologue or
            SmartCardAction.UnblockPinExternallyPrologue;

    public static bool IsExternalAction(this SmartCardAction action) =>
        action.IsExternalPinAction() || action.IsExternalPrologueAction();
}
