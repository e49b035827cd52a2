namespace Torderel.Security.SmartVerify.App.ViewModels;

using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Commands;
using Common;
using Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Microsoft.Extensions.Logging;

/// <summary>
///     ViewModel class for "IMenuBarViewModel".
/// </summary>
public class MenuBarViewModel : BindableBase, IMenuBarViewModel
{
    private readonly IViewModelNavigator viewModelNavigator;
    private readonly ILogger<MenuBarViewModel> logger;
    private readonly ISmartCardServiceAdapter smartCardServiceAdapter;
    private readonly ICommandFactory commandFactory;

    #region Construction and destruction

    /// <summary>
    ///     Creates an instance of the "MenuBarViewModel" class.
    /// </summary>
    public MenuBarViewModel()
    {
        // Design-time constructor: sample values for the signed-in menu state, with no services
        // attached.
        this.isOpenOverviewVisible = true;
        this.isAuthenticated = true;
        this.LoginLogoutText = "Max Mustermann abmelden";
    }

    /// <summary>
    ///     Creates an instance of the "MenuBarViewModel" class.
    /// </summary>
    public MenuBarViewModel(
        IViewModelNavigator viewModelNavigator,
        ILogger<MenuBarViewModel> logger,
        ISmartCardServiceAdapter smartCardServiceAdapter,
        ICommandFactory commandFactory)
    {
        this.logger = logger;
        this.viewModelNavigator = viewModelNavigator;
        this.smartCardServiceAdapter = smartCardServiceAdapter;
        this.commandFactory = commandFactory;

        this.logger.LogInformation("Constructor");

        // Must run after the fields are assigned; it builds the commands from commandFactory and
        // reads the adapter state.
        this.InitializeProperties();

        this.viewModelNavigator.ContentViewModelChanged += this.OnViewModelNavigatorContentViewModelChanged;
        this.smartCardServiceAdapter.IsAuthenticatedChanged += this.OnSmartCardServiceAdapterIsAuthenticatedChanged;
    }

    /// <summary>
    ///     Gets the open configuration command.
    /// </summary>
    public ICommand OpenConfigurationCommand { get; private set; }

    /// <summary>
    ///     Gets the open overview command.
    /// </summary>
    public ICommand OpenOverviewCommand { get; private set; }

    /// <summary>
    ///     Gets the login logout command.
    /// </summary>
    public ICommand LoginLogoutCommand { get; private set; }

    /// <summary>
    ///     Gets the open legal command.
    /// </summary>
    public ICommand OpenLegalCommand { get; private set; }

    /// <summary>
    ///     Gets whether the open overview should be visible.
    /// </summary>
    public bool IsOpenOverviewVisible
    {
        get => this.isOpenOverviewVisible;
        private set => this.SetProperty(ref this.isOpenOverviewVisible, value);
    }

    /// <summary>
    ///     Gets whether the current user is authenticated.
    /// </summary>
    public bool IsAuthenticated
    {
        get => this.isAuthenticated;
        private set => this.SetProperty(ref this.isAuthenticated, value);
    }

    /// <summary>
    ///     Gets the current login or logout text.
    /// </summary>
    public string LoginLogoutText
    {
        get => this.loginLogoutText;
        private set => this.SetProperty(ref this.loginLogoutText, value);
    }

    #endregion

    #region Interface IDisposable

    /// <summary>
    ///     Disposes this instance.
    /// </summary>
    public void Dispose()
    {
        this.logger.LogInformation(nameof(this.Dispose));

        this.Dispose(true);

        GC.SuppressFinalize(this);
    }

    /// <summary>
    ///     Disposes this instance.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing && !this.isDisposed)
        {
            this.viewModelNavigator.ContentViewModelChanged -= this.OnViewModelNavigatorContentViewModelChanged;
            this.smartCardServiceAdapter.IsAuthenticatedChanged -= this.OnSmartCardServiceAdapterIsAuthenticatedChanged;

            this.isDisposed = true;
        }
    }

    #endregion

    #region "Events from other objects"

    /// <summary>
    ///     Called when the view model navigator content view model is changed.
    /// </summary>
    private void OnViewModelNavigatorContentViewModelChanged(object sender, IBindableBase e)
    {
        this.UpdateIsOpenOverviewVisible();
    }

    /// <summary>
    ///     Called when the smart card service adapter is authenticated changed.
    /// </summary>
    private void OnSmartCardServiceAdapterIsAuthenticatedChanged(object sender, bool authenticated)
    {
        this.IsAuthenticated = authenticated;
        // IsAuthenticated has to be set before this call, because GetLoginLogoutText reads it.
        this.LoginLogoutText = this.GetLoginLogoutText();

        this.UpdateIsOpenOverviewVisible();
    }
    #endregion

    /// <summary>
    ///     Gets the current login or logout text.
    /// </summary>
    private string GetLoginLogoutText()
    {
        var userName = this.smartCardServiceAdapter.UserName;
        // If there is no user name or it is only whitespace, the text is "Anmelden", even when
        // authenticated.
        return (this.IsAuthenticated && !string.IsNullOrWhiteSpace(userName)) ? userName + " abmelden" : "Anmelden";
    }

    /// <summary>
    ///     Initializes the properties of the menu bar view model.
    /// </summary>
    private void InitializeProperties()
    {
        this.OpenConfigurationCommand = this.commandFactory.CreateAsyncCommand(this.ExecuteOpenConfigurationAsync);
        this.OpenOverviewCommand = this.commandFactory.CreateAsyncCommand(this.ExecuteOpenOverviewAsync);
        this.OpenLegalCommand = this.commandFactory.CreateAsyncCommand(this.ExecuteOpenLegalAsync);
        // The command only logs out. When not authenticated the login page is shown anyway, so
        // this also restarts the login.
        this.LoginLogoutCommand = this.commandFactory.CreateAsyncCommand(this.ExecuteLogoutAsync);

        this.IsAuthenticated = this.smartCardServiceAdapter.IsAuthenticated;
        this.LoginLogoutText = this.GetLoginLogoutText();

        this.UpdateIsOpenOverviewVisible();
    }

    /// <summary>
    ///     Executes the asynchronous operation to open the overview.
    /// </summary>
    private Task ExecuteOpenOverviewAsync()
    {
        this.logger.LogInformation(nameof(this.ExecuteOpenOverviewAsync));

        // The two flags passed here are false; after authentication MainViewModel navigates to the
        // same page with both set to true.
        this.viewModelNavigator.NavigateTo<IOverviewViewModel>(false, false);

        return Task.CompletedTask;
    }

    /// <summary>
    ///     Executes the asynchronous operation to open the legal.
    /// </summary>
    private Task ExecuteOpenLegalAsync()
    {
        this.logger.LogInformation(nameof(this.ExecuteOpenLegalAsync));

        this.viewModelNavigator.NavigateTo<ILegalViewModel>();

        return Task.CompletedTask;
    }

    /// <summary>
    ///     Executes the asynchronous operation to open the configuration.
    /// </summary>
    private Task ExecuteOpenConfigurationAsync()
    {
        this.logger.LogInformation(nameof(this.ExecuteOpenConfigurationAsync));

        this.viewModelNavigator.NavigateTo<IConfigurationViewModel>();

        return Task.CompletedTask;
    }

    /// <summary>
    ///     Executes the asynchronous operation to logout ( and restart the login ).
    /// </summary>
    private Task ExecuteLogoutAsync()
    {
        this.logger.LogInformation(nameof(this.ExecuteLogoutAsync));

        // Navigation comes first. DeAuthenticate then raises IsAuthenticatedChanged, and
        // MainViewModel revokes the tokens.
        this.viewModelNavigator.NavigateTo<ILoginViewModel>();

        this.smartCardServiceAdapter.DeAuthenticate();

        return Task.CompletedTask;
    }

    /// <summary>
    ///     Updates the open overview visible property.
    /// </summary>
    private void UpdateIsOpenOverviewVisible()
    {
        // The overview entry is hidden when not authenticated and on the overview and login pages.
        // It reads the adapter directly, not the cached IsAuthenticated.
        this.IsOpenOverviewVisible =
            this.smartCardServiceAdapter.IsAuthenticated
            && !(this.viewModelNavigator.ContentViewModel is IOverviewViewModel)
            && !(this.viewModelNavigator.ContentViewModel is ILoginViewModel);
    }

    #region Property backing fields and constants

    private bool isDisposed;
    private bool isOpenOverviewVisible;
    private bool isAuthenticated;
    private string loginLogoutText;

    #endregion
}
