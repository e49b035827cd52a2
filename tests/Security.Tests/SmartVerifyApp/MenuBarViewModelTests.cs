/*
 * Checks MenuBarViewModel against the fake navigator and adapter. The login button text and the
 * visibility of the overview entry follow the authentication event and the screen currently shown.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.Security.SmartVerify.App.ViewModels;

namespace Security.Tests.SmartVerifyApp;

public class MenuBarViewModelTests
{
    [Fact]
    public void CaptionAndOverviewEntry_FollowLoginAndScreen()
    {
        var adapter = new Adapter { UserName = "Erika Muster" };
        var navigator = new Navigator();
        var viewModel = new MenuBarViewModel(navigator, NullLogger<MenuBarViewModel>.Instance, adapter, new Commands());
        Assert.Equal(("Anmelden", false), (viewModel.LoginLogoutText, viewModel.IsOpenOverviewVisible));

        // Shown before logging in. Once authenticated, the overview entry is visible only while
        // another screen is current.
        navigator.Show(new LegalViewModel());
        adapter.SetAuthenticated(true);
        Assert.Equal(("Erika Muster abmelden", true), (viewModel.LoginLogoutText, viewModel.IsOpenOverviewVisible));

        navigator.Show(new OverviewViewModel());
        Assert.False(viewModel.IsOpenOverviewVisible);

        // After logging out, the text returns to "Anmelden" and IsAuthenticated is false.
        viewModel.LoginLogoutCommand.Execute(null);
        Assert.Equal(("Anmelden", false), (viewModel.LoginLogoutText, viewModel.IsAuthenticated));
    }
}
