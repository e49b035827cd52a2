/*
 * Wraps a smart card service behind async methods for authentication, encryption, signing and
 * password encryption and decryption. Each of these runs the blocking card call on a thread-pool
 * task, logs the outcome and reports failure as an error-state result or an empty value.
 * Authenticate, encrypt, sign and decrypt catch exceptions (decrypt only format errors), while
 * password encryption lets them propagate. The adapter holds the session (certificate, user name,
 * serial number) and raises change events for the authenticated, card-inserted and keypad-reader
 * flags. Card state changes, keyboard mode changes and a timeout report from the interaction
 * timeout service clear the session through DeAuthenticate. A successful authentication starts the
 * timeout timer, and the event subscriptions made in the constructor are removed in Dispose.
 */
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Torderel.Security.SmartVerify.SmartCard.Contract;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.Shared.Services;

/// <summary>
/// The SmartCard service adapter.
/// </summary>
public class SmartCardServiceAdapter : ISmartCardServiceAdapter, IDisposable
{
    /// <summary>
    /// Its timer is started after each successful authentication; a later report of true on
    /// IsTimedOutChanged clears the session.
    /// </summary>
    private readonly IInteractionTimeoutService interactionTimeoutService;
    private readonly ILogger<SmartCardServiceAdapter> logger;
    private readonly ISmartCardService smartCardService;
    /// <summary>
    /// Backing fields for the notifying properties below; their setters raise the matching event
    /// only when the stored value actually changes.
    /// </summary>
    private bool isAuthenticated;
    /// <summary>
    /// Makes Dispose do its work once, so handlers are removed and the certificate is released a
    /// single time.
    /// </summary>
    private bool isDisposed;
    private bool isKeyPadReader;
    private bool isSmartCardInserted;

    /// <summary>
    /// Initializes a new instance of the <see cref="SmartCardServiceAdapter" /> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="smartCardService">The SmartCard service.</param>
    /// <param name="interactionTimeoutService">The interactionTimeout service.</param>
    public SmartCardServiceAdapter(ILogger<SmartCardServiceAdapter> logger, ISmartCardService smartCardService, IInteractionTimeoutService interactionTimeoutService)
    {
        this.logger = logger;
        this.smartCardService = smartCardService;
        this.interactionTimeoutService = interactionTimeoutService;

        logger.LogInformation("Constructor");

        // The services hold references to this instance through these handlers until Dispose
        // removes them, so an undisposed adapter keeps receiving and reacting to events.
        this.smartCardService.SmartCardStateChanged += OnSmartCardServiceSmartCardStateChanged;
        this.smartCardService.KeyboardModeChanged += OnSmartCardServiceKeyboardModeChanged;
        this.interactionTimeoutService.IsTimedOutChanged += OnInteractionTimeoutServiceIsTimedOutChanged;

        // Reads availability from the service and clears the session; IsAuthenticated is already
        // false here, so no IsAuthenticatedChanged event is raised during construction.
        InitProperties();
    }

    /// <summary>
    /// The IsAuthenticated changed event.
    /// </summary>
    public event EventHandler<bool>? IsAuthenticatedChanged;

    /// <summary>
    /// The IsSmartCardInserted changed event.
    /// </summary>
    public event EventHandler<bool>? IsSmartCardInsertedChanged;

    /// <summary>
    /// The IsKeyPadReader changed event.
    /// </summary>
    public event EventHandler<bool>? IsKeyPadReaderChanged;

    /// <summary>
    /// Gets a value indicating whether this instance is available.
    /// </summary>
    public bool IsAvailable { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance is authenticated.
    /// </summary>
    public bool IsAuthenticated
    {
        get => isAuthenticated;
        private set
        {
            // Comparing before assigning keeps repeated resets quiet: setting false when already
            // false raises nothing, so several DeAuthenticate calls in a row produce at most one
            // event.
            if (!Equals(isAuthenticated, value))
            {
                isAuthenticated = value;
                IsAuthenticatedChanged?.Invoke(this, isAuthenticated);
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is KeyPad reader.
    /// </summary>
    public bool IsKeyPadReader
    {
        get => isKeyPadReader;
        private set
        {
            // Same change-only rule as IsAuthenticated; a keyboard mode report that leaves the
            // mode unchanged raises no IsKeyPadReaderChanged.
            if (!Equals(isKeyPadReader, value))
            {
                isKeyPadReader = value;
                IsKeyPadReaderChanged?.Invoke(this, isKeyPadReader);
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is SmartCard inserted.
    /// </summary>
    public bool IsSmartCardInserted
    {
        get => isSmartCardInserted;
        private set
        {
            // Same change-only rule; Inserted followed by Changed keeps the flag true and raises
            // the event once.
            if (!Equals(isSmartCardInserted, value))
            {
                isSmartCardInserted = value;
                IsSmartCardInsertedChanged?.Invoke(this, isSmartCardInserted);
            }
        }
    }

    /// <summary>
    /// Gets the name of the user.
    /// </summary>
    public string UserName { get; private set; }

    /// <summary>
    /// Gets the serial number.
    /// </summary>
    public string SerialNumber { get; private set; }

    /// <summary>
    /// Gets the certificate.
    /// </summary>
    public X509Certificate2 Certificate { get; private set; }

    /// <summary>
    /// Authenticates the SmartCard with the given PIN and certificate.
    /// </summary>
    /// <param name="pin">The PIN.</param>
    /// <param name="certificate">The certificate.</param>
    /// <returns>An <see cref="AuthenticateResult" /> instance.</returns>
    public async Task<AuthenticateResult> AuthenticateAsync(SecureString pin, X509Certificate2 certificate)
    {
        logger.LogInformation("AuthenticateAsync");
        AuthenticateResult result;

        try
        {
            // Task.Run keeps the blocking card call off the caller's thread; ConfigureAwait(true)
            // resumes on the captured context, so the property setters and events below fire
            // there.
            var authenticateResponse = await Task.Run(() => smartCardService.Authenticate(pin, certificate)).ConfigureAwait(true);

            if (authenticateResponse.IsAuthenticated)
            {
                logger.LogInformation("Authenticated with PIN successful.");

                // The user name is only requested after the PIN check succeeded; a failure here
                // leaves the session untouched.
                var getUserNameResponse = await Task.Run(() => smartCardService.GetUserName()).ConfigureAwait(true);

                if (getUserNameResponse.ErrorState == UserNameResponse.ErrorStateEnum.Successful)
                {
                    logger.LogInformation("Received certificate username successfully.");

                    // Session data is assigned before IsAuthenticated is set, so handlers of
                    // IsAuthenticatedChanged already see the certificate, user name and serial
                    // number.
                    Certificate = authenticateResponse.Certificate;
                    UserName = getUserNameResponse.UserName;
                    SerialNumber = Certificate.SerialNumber;

                    // From here on, the timeout service decides when the session ends by reporting
                    // a timeout, which runs DeAuthenticate.
                    interactionTimeoutService.StartTimeoutTimer();

                    result = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.Successful);
                    IsAuthenticated = true;
                }
                else
                {
                    logger.LogError("Error (Exception) - {ExceptionMessage} - Can't receive the certificate username. ErrorStateEnum: {ErrorStateEnum}", getUserNameResponse.Exception.Message, getUserNameResponse.ErrorState);

                    // No session fields are changed on this path, so IsAuthenticated keeps
                    // whatever value it had before the call.
                    result = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.UserNameFailure);
                }
            }
            else
            {
                logger.LogWarning("Can't authenticate with PIN. ErrorStateEnum: {AuthenticateResponseErrorState}", authenticateResponse.ErrorState);

                // The mapper throws ArgumentOutOfRangeException for states it does not list, and
                // the catch below turns that into an Exception result.
                result = CreateMappedErrorResponse(authenticateResponse);
            }
        }
        catch (Exception e)
        {
            logger.LogError("Error (Exception) - {EMessage} - Can't receive the certificate username", e.Message);
            // Unlike the mapped Exception case, this result carries no message; any throw from the
            // service calls or the mapper ends here.
            result = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.Exception);
        }

        logger.LogInformation("End {0}", nameof(AuthenticateAsync));

        return result;
    }

    /// <summary>
    /// Ends the session: releases the certificate, resets the session fields and re-reads
    /// availability; IsAuthenticatedChanged fires only if the session was authenticated.
    /// </summary>
    public void DeAuthenticate()
    {
        logger.LogInformation("DeAuthenticate");

        // Disposal must come first, because InitProperties only drops the reference and would
        // leave the certificate undisposed.
        TryDisposeCertificate();

        InitProperties();

        logger.LogInformation("End: {0}", nameof(DeAuthenticate));
    }

    /// <summary>
    /// Encrypts the specified text.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <param name="pubCert">A string which contains all certificates.</param>
    /// <returns>Encrypted text or an empty string if an error occurs.</returns>
    public async Task<string> EncryptAsync(SecureString text, string pubCert)
    {
        logger.LogInformation("EncryptAsync");

        // An empty string is the only failure signal callers get from this method.
        var encryptedText = string.Empty;

        try
        {
            var response = await Task.Run(() => smartCardService.Encrypt(text, pubCert)).ConfigureAwait(true);

            if (response.ErrorState == EncryptResponse.ErrorStateEnum.Successful)
            {
                // On success the service's Response string is returned as is, with no further
                // encoding.
                encryptedText = response.Response;
                logger.LogInformation("Text encrypted successful.");
            }
            else
            {
                logger.LogError("Error (Exception) - {ExceptionMessage} - Exception on encrypting text. ErrorStateEnum: {ResponseErrorState}", response.Exception.Message, response.ErrorState);
            }
        }
        catch (Exception e)
        {
            logger.LogError("Error (Exception) - {EMessage} - Exception on encrypting text", e.Message);
        }

        logger.LogInformation("End: {0}", nameof(EncryptAsync));

        return encryptedText;
    }

    /// <summary>
    /// Signs the specified text.
    /// </summary>
    /// <param name="response">The text.</param>
    /// <returns>Signed text or an empty string if an error occurs.</returns>
    public async Task<string> SignAsync(Response response)
    {
        logger.LogInformation("SignAsync");

        var signedText = string.Empty;

        try
        {
            // The JSON bytes from default serializer options are exactly what gets signed, so any
            // change to the serializer call changes the signed payload.
            var serializedJson = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(response);

            // Runs the card signing on the thread pool, like the other operations.
            var signResponse = await Task.Run(() => smartCardService.Sign(serializedJson)).ConfigureAwait(true);

            if (signResponse.ErrorState == SignResponse.ErrorStateEnum.Successful)
            {
                signedText = signResponse.Response;
                logger.LogInformation("Text signed successful.");
            }
            else
            {
                logger.LogError("Error (Exception) - {ExceptionMessage} - Exception on signing text. ErrorStateEnum: {SignResponseErrorState}", signResponse.Exception.Message, signResponse.ErrorState);
            }
        }
        catch (Exception e)
        {
            logger.LogError("Error (Exception) - {EMessage} - Exception on signing text", e.Message);
        }

        logger.LogInformation("End: {0}", nameof(SignAsync));

        return signedText;
    }

    /// <summary>
    /// Encrypts the specified password.
    /// </summary>
    /// <param name="plainPassword">The plain password.</param>
    /// <returns>Base64-encoded string of the encrypted CMS.</returns>
    public async Task<string> EncryptPasswordAsync(SecureString plainPassword)
    {
        logger.LogInformation("EncryptPasswordAsync");

        var encryptedPassword = string.Empty;
        // A null or zero-length password returns an empty string without touching the card; this
        // method has no try/catch, so exceptions from the service reach the caller.
        if (plainPassword == null || plainPassword.Length == 0)
        {
            logger.LogInformation("Nothing encrypted, password was empty.");
        }
        else
        {
            var result = await Task.Run(() => smartCardService.EncryptPassword(plainPassword)).ConfigureAwait(true);
            if (result.ErrorState == EncryptPasswordResponse.ErrorStateEnum.Successful)
            {
                // The CMS bytes are Base64-encoded for storage; DecryptPasswordAsync reverses this
                // with Convert.FromBase64String.
                encryptedPassword = Convert.ToBase64String(result.EncryptedPasswordCms);
                logger.LogInformation("Password encrypted successfully.");
            }
            else
            {
                logger.LogError("Error (Exception) - {ExceptionMessage} - Exception on encrypt password. ErrorStateEnum: {ResponseErrorState}", result.Exception.Message, result.ErrorState);
            }
        }

        logger.LogInformation("End: {0}", nameof(EncryptPasswordAsync));

        return encryptedPassword;
    }

    /// <summary>
    /// Decrypts the base64 encrypted password.
    /// </summary>
    /// <param name="base64EncodedEncryptedPassword">The base64 encoded encrypted password.</param>
    /// <returns>Unencrypted password.</returns>
    public async Task<SecureString> DecryptPasswordAsync(string base64EncodedEncryptedPassword)
    {
        logger.LogInformation("DecryptPasswordAsync");

        // This empty SecureString is returned on every failure path, so callers can test Length to
        // detect failure.
        var plainPassword = new SecureString();

        // Whitespace-only input counts as empty, so no Base64 decoding is attempted.
        if (string.IsNullOrWhiteSpace(base64EncodedEncryptedPassword))
        {
            logger.LogInformation("Nothing decrypted, password was empty.");
        }
        else
        {
            try
            {
                // Malformed Base64 throws FormatException, handled below; other exceptions from
                // the service are not caught and propagate.
                var encryptedPassword = Convert.FromBase64String(base64EncodedEncryptedPassword);
                var response = await Task.Run(() => smartCardService.DecryptPassword(encryptedPassword)).ConfigureAwait(true);

                if (response.ErrorState == DecryptPasswordResponse.ErrorStateEnum.Successful)
                {
                    // Replaces the empty default with the service's SecureString on success.
                    plainPassword = response.Password;
                    logger.LogInformation("Password decrypted successful.");
                }
                else
                {
                    logger.LogError("Error (Exception) - {ExceptionMessage} - Exception on decrypt password error. ErrorStateEnum: {ResponseErrorState}", response.Exception.Message, response.ErrorState);
                }
            }
            catch (FormatException e)
            {
                logger.LogError("Error (Exception) - {EMessage} - Saved encrypted password has wrong format.", e.Message);
            }
        }

        logger.LogInformation("End: {0}", nameof(DecryptPasswordAsync));

        return plainPassword;
    }

    public void Dispose()
    {
        logger.LogInformation("Dispose");

        // Standard dispose pattern: managed cleanup runs through Dispose(bool).
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Creates and maps the error response.
    /// </summary>
    /// <param name="authenticateResponse">The authenticate response.</param>
    /// <returns>An mapped <see cref="AuthenticateResult" /> instance.</returns>
    private static AuthenticateResult CreateMappedErrorResponse(AuthenticateResponse authenticateResponse)
    {
        AuthenticateResult authenticateResult;
        // Maps each failure state one-to-one onto the result enum; Successful and any unlisted
        // value fall to the default and throw.
        switch (authenticateResponse.ErrorState)
        {
            case AuthenticateResponse.ErrorStateEnum.NoAuthenticationCertificate:
                authenticateResult = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.NoAuthenticationCertificate);
                break;

            case AuthenticateResponse.ErrorStateEnum.MultipleAuthenticationCertificates:
                // Only this case passes the candidate certificates along with the state, so a
                // caller can pick one for another AuthenticateAsync call.
                authenticateResult = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.MultipleAuthenticationCertificates, authenticateResponse.Certificates);
                break;

            case AuthenticateResponse.ErrorStateEnum.WrongKeyContainerName:
                authenticateResult = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.WrongKeyContainerName);
                break;

            case AuthenticateResponse.ErrorStateEnum.SigningError:
                authenticateResult = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.SigningError);
                break;

            case AuthenticateResponse.ErrorStateEnum.VerificationError:
                authenticateResult = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.VerificationError);
                break;

            case AuthenticateResponse.ErrorStateEnum.AuthenticateFailure:
                authenticateResult = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.AuthenticateFailure);
                break;

            case AuthenticateResponse.ErrorStateEnum.Exception:
                // The service's exception message is passed on when present, otherwise an empty
                // string.
                var message = authenticateResponse.Exception != null ? authenticateResponse.Exception.Message : string.Empty;
                authenticateResult = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.Exception, message);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(authenticateResponse.ErrorState), authenticateResponse.ErrorState, "Error enum value unsupported.");
        }

        return authenticateResult;
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing">
    /// <c>true</c> to release both managed and unmanaged resources;
    /// <c>false</c> to release only unmanaged resources.
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
        // Work happens only for an explicit dispose and only the first time; later calls do
        // nothing.
        if (disposing && !isDisposed)
        {
            smartCardService.SmartCardStateChanged -= OnSmartCardServiceSmartCardStateChanged;
            smartCardService.KeyboardModeChanged -= OnSmartCardServiceKeyboardModeChanged;
            interactionTimeoutService.IsTimedOutChanged -= OnInteractionTimeoutServiceIsTimedOutChanged;

            // Only the certificate is released; the other session properties keep their values
            // after disposal.
            TryDisposeCertificate();

            isDisposed = true;
        }
    }

    private void TryDisposeCertificate()
    {
        // Does nothing when no certificate is held; setting the property to null afterwards means
        // later reads get null instead of a disposed certificate.
        Certificate?.Dispose();
        Certificate = null;
    }

    /// <summary>
    /// Initializes the backing fields and properties
    /// </summary>
    private void InitProperties()
    {
        // Availability is read from the service on every reset, so each DeAuthenticate refreshes
        // it.
        IsAvailable = smartCardService.IsCalvaNorAvailable;
        Certificate = null;
        SerialNumber = string.Empty;
        // The event raised here runs before UserName is cleared on the next line, so an
        // IsAuthenticatedChanged handler still reads the previous user name.
        IsAuthenticated = false;
        UserName = string.Empty;
    }

    /// <summary>
    /// Handles the SmartCardStateChanged event of the smartCardService control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="state">The changed SmartCard state.</param>
    private void OnSmartCardServiceSmartCardStateChanged(object sender, SmartCardState state)
    {
        logger.LogInformation("SmartCardState changed to: {0}", state);
        // Every recognised card state ends the session before the insertion flag is updated. A new
        // or swapped card therefore needs a fresh authentication, and IsAuthenticatedChanged fires
        // before IsSmartCardInsertedChanged.
        switch (state)
        {
            case SmartCardState.Removed:
            case SmartCardState.StateUnknown:
            case SmartCardState.Terminated:
                DeAuthenticate();
                IsSmartCardInserted = false;
                break;

            case SmartCardState.Inserted:
            case SmartCardState.Changed:
                DeAuthenticate();
                IsSmartCardInserted = true;
                break;

            default:
                logger.LogError("Error - Unknown SmartCardState: {0}", state);
                // The exception is thrown from inside the event handler, so it reaches whatever
                // code raised SmartCardStateChanged.
                throw new ArgumentOutOfRangeException(nameof(state), state, null);
        }
    }

    /// <summary>
    /// Handles the KeyboardModeChanged event of the smartCardService control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="keyboardMode">The changed keyboard mode.</param>
    private void OnSmartCardServiceKeyboardModeChanged(object sender, KeyboardMode keyboardMode)
    {
        logger.LogInformation("KeyboardMode changed to: {0}", keyboardMode);
        // Any mode switch ends the session, so a PIN entered under one mode is never reused after
        // the reader changes modes. Unknown state is treated like internal PIN entry.
        switch (keyboardMode)
        {
            case KeyboardMode.InternalPin:
            case KeyboardMode.StateUnknown:
                DeAuthenticate();
                IsKeyPadReader = false;
                break;

            case KeyboardMode.ExternalPin:
                DeAuthenticate();
                IsKeyPadReader = true;
                break;

            default:
                logger.LogError("Error - Unknown KeyboardMode: {0}", keyboardMode);
                // Like the card state handler, this throws back into the code that raised
                // KeyboardModeChanged.
                throw new ArgumentOutOfRangeException(nameof(keyboardMode), keyboardMode, null);
        }
    }

    private void OnInteractionTimeoutServiceIsTimedOutChanged(object sender, bool isTimedOut)
    {
        // Only the switch to timed out clears the session; a report of false is ignored.
        if (isTimedOut)
        {
            DeAuthenticate();
        }
    }
}
