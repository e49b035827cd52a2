namespace Torderel.Security.SmartVerify.App.ViewModels;

using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Common;
using Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.CalvaNor.Info;
using Microsoft.Extensions.Logging;

/// <summary>
///     ViewModel class for "IMainViewModel".
/// </summary>
public class MainViewModel
    : BindableBase, IMainViewModel
{
    #region Construction and destruction

    /// <summary>
    ///     Creates an instance of the "MainViewModel" class.
    /// </summary>
    public MainViewModel()
    {
        // Design-time constructor: shows the menu bar and overview without any services.
        this.CurrentMenuBarViewModel = new MenuBarViewModel();
        this.CurrentContentViewModel = new OverviewViewModel();
    }

    /// <summary>
    ///     Creates an instance of the "MainViewModel" class.
    /// </summary>
    public MainViewModel(
        ILogger<MainViewModel> logger,
        IViewModelNavigator viewModelNavigator,
        IAppSettingsService appSettingsService,
        ISmartCardServiceAdapter smartCardServiceAdapter,
        IAuthenticationTokenService authenticationTokenService,
        IUserSettingsService userSettingsService,
        IHttpClientService httpClientService,
        IMenuBarViewModel menuBarViewModel)
    {
        this._logger = logger;
        this._viewModelNavigator = viewModelNavigator;
        this._appSettingsService = appSettingsService;
        this._smartCardServiceAdapter = smartCardServiceAdapter;
        this._authenticationTokenService = authenticationTokenService;
        this._userSettingsService = userSettingsService;
        this._httpClientService = httpClientService;

        this._logger.LogInformation("Constructor");

        // Subscribe for events.
        this._viewModelNavigator.ContentViewModelChanged += this.OnViewModelNavigatorContentViewModelChanged;
        this._smartCardServiceAdapter.IsSmartCardInsertedChanged += this.OnSmartCardServiceAdapterIsSmartCardInsertedChanged;
        this._smartCardServiceAdapter.IsAuthenticatedChanged += this.OnSmartCardServiceAdapterIsAuthenticatedChanged;

        // Settings must be loaded before the proxy is configured, because UpdateConfiguredProxy
        // reads ProxySettings from them.
        this.LoadUserSettings();
        this.UpdateConfiguredProxy();
        this.NavigateToLogin();

        this.Title = this.GetTitleAndVersion();

        // The menu bar is assigned last; no earlier step in the constructor reads it.
        this.CurrentMenuBarViewModel = menuBarViewModel;
    }

    #endregion

    /// <summary>
    ///     Gets the current title.
    /// </summary>
    public string Title
    {
        get => this._title;

        set => this.SetProperty(ref this._title, value);
    }

    /// <summary>
    ///     Gets the current menu bar view model.
    /// </summary>
    public IBindableBase CurrentMenuBarViewModel
    {
        get => this._currentMenuBarViewModel;

        set => this.SetProperty(ref this._currentMenuBarViewModel, value);
    }

    /// <summary>
    ///     Gets or sets the current content view model.
    /// </summary>
    public IBindableBase CurrentContentViewModel
    {
        get => this._currentCenterViewModel;

        set => this.SetProperty(ref this._currentCenterViewModel, value);
    }

    /// <summary>
    ///     Disposes this instance.
    /// </summary>
    public void Dispose()
    {
        this._logger.LogInformation(nameof(this.Dispose));

        this.Dispose(true);

        GC.SuppressFinalize(this);
    }

    /// <summary>
    ///     Disposes this instance.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing && !this._isDisposed)
        {
            this._viewModelNavigator.ContentViewModelChanged -= this.OnViewModelNavigatorContentViewModelChanged;
            this._smartCardServiceAdapter.IsSmartCardInsertedChanged -= this.OnSmartCardServiceAdapterIsSmartCardInsertedChanged;
            this._smartCardServiceAdapter.IsAuthenticatedChanged -= this.OnSmartCardServiceAdapterIsAuthenticatedChanged;

            this._isDisposed = true;
        }
    }

    /// <summary>
    ///     Called when the view model navigator content view model is changed.
    /// </summary>
    private void OnViewModelNavigatorContentViewModelChanged(object sender, IBindableBase viewModelBase)
    {
        // The event argument is ignored; the navigator's current ContentViewModel is used instead.
        this.CurrentContentViewModel = this._viewModelNavigator.ContentViewModel;
    }

    /// <summary>
    ///     Called when the smart card service adapter is smart card inserted changed.
    /// </summary>
    private void OnSmartCardServiceAdapterIsSmartCardInsertedChanged(object sender, bool isSmartCardInserted)
    {
        // Inserting or removing a card always returns to the login page, whatever the page
        // currently shown.
        this.NavigateToLogin();
    }

    /// <summary>
    ///     Called when the smart card service adapter is authenticated changed.
    /// </summary>
    private void OnSmartCardServiceAdapterIsAuthenticatedChanged(object sender, bool isAuthenticated)
    {
        // The task is not awaited, so an exception from token revocation is not seen by this
        // handler.
        this.UpdateAuthenticationTokenServiceAsync(isAuthenticated);
    }

    /// <summary>
    ///     Executes the asynchronous operation to update the authentication token service.
    /// </summary>
    private async Task UpdateAuthenticationTokenServiceAsync(bool isAuthenticated)
    {
        if (isAuthenticated)
        {
            // The token service gets the certificate before navigating to the overview, so the
            // overview can use it at once.
            this._authenticationTokenService.SetCertificate(this._smartCardServiceAdapter.Certificate);
            this._viewModelNavigator.NavigateTo<IOverviewViewModel>(true, true);
        }
        else
        {
            // Navigation to login happens before revocation is awaited, so the user sees the login
            // page without waiting for the network.
            this._viewModelNavigator.NavigateTo<ILoginViewModel>();

            await this._authenticationTokenService.RevokeTokensAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    ///     Updates all configured proxy.
    /// </summary>
    private void UpdateConfiguredProxy()
    {
        this._logger.LogInformation(nameof(this.UpdateConfiguredProxy));

        var secureProxySettings = this._userSettingsService.ProxySettings;

        this._httpClientService.SetProxy(
            secureProxySettings.ProxyMode,
            secureProxySettings.BypassOnLocal,
            secureProxySettings.Hostname,
            secureProxySettings.Port,
            secureProxySettings.UserName,
            secureProxySettings.UserPassword);
    }

    /// <summary>
    ///     Loads the current user settings from IUserSettingsService.
    /// </summary>
    private void LoadUserSettings()
    {
        this._logger.LogInformation(nameof(this.LoadUserSettings));

        // Got the thread from ThreadPool, as we do not want to freeze the ui thread or
        // cause a deadlock situation.
        Task.Run(async () => await this._userSettingsService.LoadAsync()).Wait();
    }

    /// <summary>
    ///     Gets the version of the assembly.
    /// </summary>
    private string GetTitleAndVersion()
    {
        var fileVersion = this._appSettingsService.FileVersionInfo;
        // Only the major, minor and build parts of the product version are used; the private part
        // is dropped.
        var version = new CalvaNorBasisCompactComponentVersion(new Version(
            fileVersion.ProductMajorPart,
            fileVersion.ProductMinorPart,
            fileVersion.ProductBuildPart));
        return $"TORDEREL SmartVerify {version}";
    }

    private void NavigateToLogin()
    {
        this._viewModelNavigator.NavigateTo<ILoginViewModel>();
    }

    #region Property backing fields and constants

    private bool _isDisposed;

    private readonly ILogger<MainViewModel> _logger;
    private readonly IViewModelNavigator _viewModelNavigator;
    private readonly IAppSettingsService _appSettingsService;
    private readonly ISmartCardServiceAdapter _smartCardServiceAdapter;
    private readonly IAuthenticationTokenService _authenticationTokenService;
    private readonly IUserSettingsService _userSettingsService;
    private readonly IHttpClientService _httpClientService;

    private IBindableBase _currentMenuBarViewModel;
    private IBindableBase _currentCenterViewModel;

    private string _title;

    #endregion
}
