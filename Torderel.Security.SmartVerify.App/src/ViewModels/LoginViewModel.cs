namespace Torderel.Security.SmartVerify.App.ViewModels;

using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Interop;
using System.Security;
using System.Threading.Tasks;
using Common;
using Commands;
using Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

/// <summary>
///     ViewModel class for "ILoginViewModel".
/// </summary>
public class LoginViewModel : BindableBase, ILoginViewModel
{
    private readonly ILogger<LoginViewModel> logger;
    private readonly ICommandFactory commandFactory;
    private readonly ISmartCardServiceAdapter smartCardServiceAdapter;
    private readonly HostBuilderContext hostBuilderContext;
    private string userSettingsFileName;
    private SecureString pin = new();
    private LoginMode loginMode;
    /// <summary>
    ///     Creates an instance of the "LoginViewModel" class.
    /// </summary>
    public LoginViewModel()
    {
        // Design-time constructor: it has no logger, adapter or command factory, so only
        // properties that need none of them may be set here.
        this.IsPasswordBoxEnabled = true;
        this.ResetPinProperties();
        this.LoginMode = LoginMode.NoKeypad;
    }

    /// <summary>
    ///     Creates an instance of the "LoginViewModel" class.
    /// </summary>
    public LoginViewModel(
        ILogger<LoginViewModel> logger,
        ISmartCardServiceAdapter smartCardServiceAdapter,
        ICommandFactory commandFactory,
        HostBuilderContext hostBuilderContext)
    {
        this.logger = logger;
        this.smartCardServiceAdapter = smartCardServiceAdapter;
        this.hostBuilderContext = hostBuilderContext;

        this.commandFactory = commandFactory;

        this.logger.LogInformation("Constructor");

        // Initialize commands.
        this.AuthenticateCommand = this.commandFactory.CreateAsyncCommand(this.ExecuteAuthenticateAsync);
        this.LoginModeReset = this.commandFactory.CreateAsyncCommand(this.ExecuteLoginModeReset);

        // Initialize UI properties.
        this.IsPasswordBoxEnabled = true;

        // The login mode must be set before the PIN is reset, because the Pin setter reads
        // LoginMode to decide whether AuthenticateCommand is active.
        this.UpdateLoginMode();
        this.ResetPinProperties();

        // This needs hostBuilderContext, so it has to run after the field is assigned above.
        this.GetUserSettingsFileName();

        this.smartCardServiceAdapter.IsKeyPadReaderChanged += this.OnSmartCardServiceAdapterIsKeyPadReaderChanged;
        this.smartCardServiceAdapter.IsSmartCardInsertedChanged += this.OnSmartCardServiceAdapterIsSmartCardInsertedChanged;
    }

    public string UserSettingsFileName
    {
        get => this.userSettingsFileName;
        set => this.userSettingsFileName = value;
    }

    private void GetUserSettingsFileName()
    {        
        // Placeholder path, used as is whenever the configuration gives no file name or only
        // whitespace.
        this.userSettingsFileName = @"LW:\Users\<UserName>\AppData\Roaming\TORDEREL\KONFIG\SmartVerify\UserSettings.json";

        var userSettingsServiceOptions = new UserSettingsServiceOptions();
        this.hostBuilderContext.Configuration.GetSection(nameof(UserSettingsServiceOptions)).Bind(userSettingsServiceOptions);
        if (string.IsNullOrWhiteSpace(userSettingsServiceOptions.FileName) == false)
        {
            // Environment variables in the configured name, such as %APPDATA%, are expanded; a
            // variable that is not defined stays in the path unchanged.
            this.userSettingsFileName = Environment.ExpandEnvironmentVariables(userSettingsServiceOptions.FileName);
        }        
    }

    /// <summary>
    ///     Gets the current login mode.
    /// </summary>
    public LoginMode LoginMode
    {
        get => this.loginMode;

        set => this.SetProperty(ref this.loginMode, value);
    }



    /// <summary>
    ///     Gets the asynchronous command to execute the authentication.
    /// </summary>
    public IAsyncCommand AuthenticateCommand { get; }
    public IAsyncCommand LoginModeReset { get; }

    /// <summary>
    ///     Gets or sets the pin to login.
    /// </summary>
    public SecureString Pin
    {
        get => this.pin;

        set
        {
            this.SetProperty(ref this.pin, value);

            // A keypad reader takes the PIN on the device, so the command stays active with an
            // empty PIN in keypad mode; otherwise at least one character is needed. The
            // design-time constructor has no command.
            this.AuthenticateCommand?.IsActive = (this.pin.Length > 0) || (this.LoginMode == LoginMode.Keypad);
        }
    }

    /// <summary>
    ///     Gets or sets a value whether the password box for the pin is enabled.
    /// </summary>
    public bool IsPasswordBoxEnabled
    {
        get => this.isPasswordBoxEnabled;

        set => this.SetProperty(ref this.isPasswordBoxEnabled, value);
    }

    /// <summary>
    ///     Gets or sets the current error.
    /// </summary>
    public string Error
    {
        get => this.error;

        private set => this.SetProperty(ref this.error, value);
    }

    /// <summary>
    ///     Gets the validation error for the given column.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            // Only the Pin column is validated; it reports the same text as Error, so the password
            // box shows the login failure.
            if (columnName == nameof(this.Pin))
            {
                return this.Error;
            }

            // Any other column name is logged and thrown, so binding validation to another
            // property fails loudly.
            var exception = new ArgumentOutOfRangeException(nameof(columnName), columnName, "Validation not supported.");
            this.logger.LogError("Error (Exception) - {ExceptionMessage}", exception.Message);
            throw exception;
        }
    }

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
        // Unsubscribes only once, so later calls to Dispose do nothing.
        if (disposing && !this.isDisposed)
        {
            this.smartCardServiceAdapter.IsKeyPadReaderChanged -= this.OnSmartCardServiceAdapterIsKeyPadReaderChanged;
            this.smartCardServiceAdapter.IsSmartCardInsertedChanged -= this.OnSmartCardServiceAdapterIsSmartCardInsertedChanged;

            this.isDisposed = true;
        }
    }

    /// <summary>
    ///     Executes the asynchronous operation to reset the login mode (and restart the login).
    /// </summary>
    private async Task ExecuteLoginModeReset()
    {
        this.logger.LogInformation(nameof(this.ExecuteLoginModeReset));

        // The two user-settings failure modes are left only through this reset; UpdateLoginMode
        // returns early while either one is set, so the mode has to drop to Undefined first.
        if (this.LoginMode == LoginMode.UserSettingsParseFailure)
        {
            this.LoginMode = LoginMode.Undefined;
        }
        else if (this.LoginMode == LoginMode.UserSettingsAccessRightsFailure)
        {
            this.LoginMode = LoginMode.Undefined;
        }

        this.IsPasswordBoxEnabled = true;
        this.UpdateLoginMode();

        this.ResetPinProperties();

        // The work above is synchronous; the yield lets the method match the async command
        // signature.
        await Task.Yield();
    }

    /// <summary>
    ///     Executes the asynchronous operation to authenticate.
    /// </summary>
    private async Task ExecuteAuthenticateAsync()
    {
        this.logger.LogInformation(nameof(this.ExecuteAuthenticateAsync));

        // The box stays disabled while the card is in use, so the PIN cannot change during
        // authentication; finally enables it again.
        this.IsPasswordBoxEnabled = false;
        this.Error = null;
        try
        {
            // Authenticate.
            var authenticateResult = await this.smartCardServiceAdapter.AuthenticateAsync(this.Pin)
                .ConfigureAwait(true);

            // If certificate selection is necessary.
            if ((authenticateResult.ErrorState == AuthenticateResult.ErrorStateEnum.MultipleAuthenticationCertificates)
                && (authenticateResult.Certificates != null) && (authenticateResult.Certificates.Count > 1))
            {
                // Invoke the certificate selection dialog.
                var mainWindowHandle = Process.GetCurrentProcess().MainWindowHandle;
                // Blocks until the user chooses; the main window handle makes the dialog belong to
                // it.
                var certificateCollection = X509Certificate2UI.SelectFromCollection(
                    authenticateResult.Certificates,
                    "TORDEREL SmartVerify",
                    "Bitte wählen Sie ein Zertifikat aus",
                    X509SelectionFlag.SingleSelection,
                    mainWindowHandle);

                // If the user selected a certificate.
                if ((certificateCollection != null) && (certificateCollection.Count == 1))
                {
                    // Authenticates again with the same PIN and the chosen certificate. If the
                    // dialog is cancelled, the first result stands and
                    // MultipleAuthenticationCertificates is shown.
                    authenticateResult = await this.smartCardServiceAdapter.AuthenticateAsync(
                        this.Pin,
                        certificateCollection[0]).ConfigureAwait(true);
                }
            }

            // Null on success, which clears the validation error.
            this.Error = this.CreateErrorMessage(authenticateResult);
        }
        catch (Exception exception)
        {
            this.logger.LogError("Error (Exception) - {EMessage}", exception.Message);

            this.Pin = new();
            this.Error = "Es ist eine Ausnahme aufgetreten";
        }
        finally
        {
            // The PIN is replaced on every path, success or failure, so it is never kept after an
            // attempt.
            this.Pin = new();
            this.IsPasswordBoxEnabled = true;
        }
    }

    /// <summary>
    ///     Called when the smart card service adapter is keypad reader changed.
    /// </summary>
    private void OnSmartCardServiceAdapterIsKeyPadReaderChanged(object sender, bool e)
    {
        // A reader or card change can switch between keypad and non-keypad mode, so any typed PIN
        // and old error are discarded.
        this.UpdateLoginMode();
        this.ResetPinProperties();
    }

    /// <summary>
    ///     Called when the smart card service adapter is smart card inserted changed.
    /// </summary>
    private void OnSmartCardServiceAdapterIsSmartCardInsertedChanged(object sender, bool e)
    {
        this.UpdateLoginMode();
        this.ResetPinProperties();
    }

    /// <summary>
    ///     Resets the pin related properties.
    /// </summary>
    private void ResetPinProperties()
    {
        this.Error = null;
        this.Pin = new();
    }

    /// <summary>
    ///     Updates the login mode.
    /// </summary>
    private void UpdateLoginMode()
    {
        // If user settings cannot be parsed.
        if ((this.LoginMode == LoginMode.UserSettingsParseFailure)
            || (this.LoginMode == LoginMode.UserSettingsAccessRightsFailure))
        {
            // A settings failure mode is kept until ExecuteLoginModeReset clears it, so card
            // events cannot hide it.
            return;
        }

        // If the service is not available.
        if (!this.smartCardServiceAdapter.IsAvailable)
        {
            // When the service is unavailable the current mode is kept unchanged.
            return;
        }

        // If a smart card is inserted.
        if (this.smartCardServiceAdapter.IsSmartCardInserted)
        {
            // If the reader has keypad functionality.
            if (this.smartCardServiceAdapter.IsKeyPadReader)
            {
                // Change the state to the keypad login.
                this.LoginMode = LoginMode.Keypad;
                return;
            }

            // Change the state to the default login.
            this.LoginMode = LoginMode.NoKeypad;
            return;
        }

        // Change the state to the no smart card login.
        this.LoginMode = LoginMode.NoSmartCard;
    }

    /// <summary>
    ///     Creates an error message for the given authenticate result.
    /// </summary>
    /// <param name="authenticateResult"> The authenticate result. </param>
    private string CreateErrorMessage(AuthenticateResult authenticateResult)
    {
        // A null result gives a null message, so no error is shown or logged.
        string errorMessage = null;
        if (authenticateResult != null)
        {
            switch (authenticateResult.ErrorState)
            {
                case AuthenticateResult.ErrorStateEnum.Successful:
                    errorMessage = null;
                    break;

                case AuthenticateResult.ErrorStateEnum.NoAuthenticationCertificate:
                    errorMessage = "Es konnte kein passendes Zertifikat im Zertifikatsspeicher gefunden werden.";
                    break;

                case AuthenticateResult.ErrorStateEnum.MultipleAuthenticationCertificates:
                    errorMessage = "Mehr als ein Zertifikat im Zertifikatsspeicher gefunden.";
                    break;

                case AuthenticateResult.ErrorStateEnum.WrongKeyContainerName:
                    errorMessage = "Der Containerschlüssel ist nicht ermittelbar.";
                    break;

                case AuthenticateResult.ErrorStateEnum.SigningError:
                    errorMessage = "Fehler beim Signieren.";
                    break;

                case AuthenticateResult.ErrorStateEnum.VerificationError:
                    errorMessage = "Fehler beim Verifizieren.";
                    break;

                case AuthenticateResult.ErrorStateEnum.AuthenticateFailure:
                    errorMessage = "Fehler beim Authentifizieren.";
                    break;

                case AuthenticateResult.ErrorStateEnum.UserNameFailure:
                    errorMessage = "Nutzername des Zertifikats konnte nicht ermittelt werden.";
                    break;

                case AuthenticateResult.ErrorStateEnum.Exception:
                    // The text comes from the smart card layer and may be null or empty; in that
                    // case nothing is logged.
                    errorMessage = authenticateResult.SmartCardExceptionMessage;
                    break;

                default:
                    // A new enum value with no message here fails the authentication. The outer
                    // catch then shows the general exception text.
                    throw new ArgumentOutOfRangeException(
                        nameof(authenticateResult.ErrorState),
                        authenticateResult.ErrorState,
                        "Unsupported enum value");
            }
        }

        if (string.IsNullOrEmpty(errorMessage) == false)
        {
            this.logger.LogError("Error - {ErrorMessage}", errorMessage);
        }

        return errorMessage;
    }

    private async Task StartBrowserProcessAsync(Uri link)
    {
        var psi = new ProcessStartInfo(link.AbsoluteUri)
        {
            UseShellExecute = true
        };
        await Task.Run(() =>
        {
            try
            {
                Process.Start(psi);
            }
            catch (Exception exception)
            {
                this.logger.LogError(
                    "Error (Exception) - {ExceptionMessage} - A browser process to open a link could not be started. Link: {LinkAbsoluteUri}",
                    exception.Message,
                    link.AbsoluteUri);
            }
        });
    }

    #region Property backing fields and constants

    private bool isDisposed;
    private string error;
    private bool isPasswordBoxEnabled;

    #endregion
}
