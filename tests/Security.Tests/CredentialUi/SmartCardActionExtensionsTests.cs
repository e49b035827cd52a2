/*
 * Filters every SmartCardAction value through two classifiers: the external PIN actions are the
 * four entered at the reader, and the external actions add the two prologue actions in front of
 * their steps.
 */
using Torderel.CalvaNor.CredentialUi.Contract;
using static Torderel.CalvaNor.CredentialUi.Contract.SmartCardAction;

namespace Security.Tests.CredentialUi;

public class SmartCardActionExtensionsTests
{
    [Fact]
    public void ExternalPinActions_AreTheFourReaderInputs_ExternalActionsAddBothPrologues()
    {
        var actions = Enum.GetValues<SmartCardAction>();

        // Assert.Equal compares in sequence, so these lists also fix the enum's declaration order.
        Assert.Equal([PinEnterExternally, PinChangeExternally, InitializePinExternally, UnblockPinExternally],
            actions.Where(a => a.IsExternalPinAction()));
        Assert.Equal([PinEnterExternally, PinChangeExternally, InitializePinExternallyPrologue, InitializePinExternally,
                UnblockPinExternallyPrologue, UnblockPinExternally],
            actions.Where(a => a.IsExternalAction()));
    }
}
