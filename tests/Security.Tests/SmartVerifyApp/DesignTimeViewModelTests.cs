/*
 * Builds LoginViewModel and ConfirmationTransactionViewModel through their parameterless
 * constructors. It checks that the login mode starts as NoKeypad and that disposing the
 * confirmation view model does not throw.
 */
using Torderel.Security.SmartVerify.App.ViewModels;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;

namespace Security.Tests.SmartVerifyApp;

public class DesignTimeViewModelTests
{
    // The designer builds view models without services.
    [Fact]
    public void DesignTimeInstances_AreBuiltAndDisposed()
    {
        Assert.Equal(LoginMode.NoKeypad, new LoginViewModel().LoginMode);
        new ConfirmationTransactionViewModel().Dispose();
    }
}
