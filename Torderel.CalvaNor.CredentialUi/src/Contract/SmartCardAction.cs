/*
 * Lists the PIN and card steps a credential UI can run, with prologue and epilogue stages and
 * externally entered variants.
 */
namespace Torderel.CalvaNor.CredentialUi.Contract
{
    public enum SmartCardAction
    {
        PinEnter,
        PinChange,
        PinChangeEpilogue,
        InitializePinPrologue,
        InitializePin,
        InitializePinEpilogue,
        UnblockPinPrologue,
        UnblockPin,
        UnblockPinEpilogue,
        /// <summary>
        /// Every member from here through UnblockPinExternally counts as external for
        /// SmartCardActionExtensions.IsExternalAction.
        /// </summary>
        PinEnterExternally,
        PinChangeExternally,
        InitializePinExternallyPrologue,
        InitializePinExternally,
        UnblockPinExternallyPrologue,
        UnblockPinExternally,
        SmartCardBlockedNotice,
        UnblockSystemPin,
        ActionRejectedBecauseOfOtherSession,
        ActionCompletedByOtherSession,
        BringToFront,
        User_SC_Cancel,
    }
}
