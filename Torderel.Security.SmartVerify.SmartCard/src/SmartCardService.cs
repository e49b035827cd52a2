/*
 * Wraps smart card certificate work in one service. At construction it reads a registry value to
 * decide whether a new enough security package is installed, and it relays card and keyboard
 * events from the host API. Each public operation runs under one static lock and starts with an
 * authentication certificate: the one cached by a successful Authenticate, or a fresh selection
 * that must pass a key container name check. The work itself is then handed to a short-lived
 * SmartCardOperations object. Most failures come back as response objects carrying an error state
 * rather than as exceptions, and the cached certificate is cleared whenever the card is removed or
 * changed.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.Security.SmartVerify.SmartCard.Contract;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Torderel.Security.SmartVerify.SmartCard
{
    /// <summary>
    /// Provides smart card operations including authentication, encryption, decryption, signing, and certificate selection.
    /// </summary>
    public class SmartCardService : ISmartCardService, IDisposable
    {
        /// <summary>
        /// Static, so every instance shares it. Only one card operation runs at a time across the
        /// whole process, not just per service object.
        /// </summary>
        private static readonly object GlobalLock = new ();
        private readonly ILogger<SmartCardService> _logger;
        private readonly ICalvaNorHostApi _calvaNorHostApi;
        /// <summary>
        /// The authentication certificate cached by the last successful Authenticate, or null. When
        /// set, GetUserName, EncryptPassword, Encrypt and Sign skip certificate selection and use
        /// it directly, and they never dispose it. SmartcardStateEventHandler sets it back to null
        /// when the card is removed or changed.
        /// </summary>
        private X509Certificate2 _actualAuthCert2Use;
        /// <summary>
        /// Set by Dispose(bool) so that a second call returns at once.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="SmartCardService"/> class.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="calvaNorHostApi">The CalvaNor host API instance.</param>
        /// <exception cref="PlatformNotSupportedException"></exception>
        public SmartCardService(ILogger<SmartCardService> logger, ICalvaNorHostApi calvaNorHostApi)
        {
            _logger = logger;
            _calvaNorHostApi = calvaNorHostApi;
            _logger.LogInformation("Constructor");
            // The handlers are attached before the version check, so card and keyboard events are
            // passed on even when IsCalvaNorAvailable ends up false.
            _calvaNorHostApi.SmartCardStateChanged += SmartcardStateEventHandler;
            _calvaNorHostApi.KeyboardModeChanged += KeyboardModeEventHandler;
            // The check runs exactly once here. The property has only a getter, so the value
            // cannot change later even if the package is installed or removed while the service
            // lives.
            IsCalvaNorAvailable = CheckIfCalvanorAvailableAndVersionCorrect();
        }
        
        /// <summary>
        /// Checks once, at construction, whether the security package is installed and newer than
        /// 6.8. The result is fixed in IsCalvaNorAvailable for the lifetime of this instance.
        /// </summary>
        private bool CheckIfCalvanorAvailableAndVersionCorrect()
        {
            _logger.LogInformation($"CheckIfCalvanorAvailableAndVersionCorrect: Start ");
            
            var result = false;
            var isCalvanorAvailable = false;
            
            var calvanorRegistryValue = string.Empty;
            
            // Reads the 32-bit registry view under LocalMachine. A missing key gives null, which
            // leaves the package marked as unavailable. The using declaration closes the key when
            // the method returns.
            using var calvanorRegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\TORDEREL Calvanor compact");
            try
            {
                if (calvanorRegistryKey != null)
                {
                    // A missing value gives null through the null-conditional call, and
                    // IsNullOrEmpty treats that the same as an empty string.
                    calvanorRegistryValue = calvanorRegistryKey.GetValue("CompVersion")?.ToString();
                    // A value of "0" counts as not installed, just like a missing or empty value.
                    if (!string.IsNullOrEmpty(calvanorRegistryValue) && calvanorRegistryValue != "0")
                    {
                        isCalvanorAvailable = true;
                    }
                }
                
            }
            catch (Exception e)
            {
                // Any exception while reading the registry is treated as "not installed" instead
                // of failing construction.
                isCalvanorAvailable = false;
            }

            if (isCalvanorAvailable)
            {
                // Keeps only digits and dots, so a value such as "V 6.9" becomes "6.9" before it
                // is parsed as a Version.
                var versionString = new string(calvanorRegistryValue.Where(x => x == '.' || char.IsDigit(x)).ToArray());
                // A single number without a dot is a major version, "7" reads as 7.0.
                Version version = new Version(versionString.Contains('.') ? versionString : versionString + ".0");
                // The threshold that the strict comparison below is made against.
                Version desiredVersion = new Version("6.8");
                _logger.LogInformation("{Name}: CalvaNor V.{Value}", nameof(CheckIfCalvanorAvailableAndVersionCorrect),version);
                // The comparison is strictly greater and numeric per component. For example, 6.8
                // gives false, 6.9 gives true, 6.10 gives true because 10 > 8, and 6.8.1 gives
                // true because an unset build part counts as lower than 1.
                result = version > desiredVersion;
                
            }
            
            _logger.LogInformation("{Name}: {Value}", nameof(CheckIfCalvanorAvailableAndVersionCorrect), result);
            
            _logger.LogInformation($"CheckIfCalvanorAvailableAndVersionCorrect: End ");
            
            return result;
        }
        
        /// <summary>
        /// Gets a value indicating whether the CalvaNor is available.
        /// </summary>
        public bool IsCalvaNorAvailable { get; }

        /// <summary>
        /// Retrieves the username from the active authentication certificate on the smart card.
        /// </summary>
        /// <returns>A UserNameResponse object.</returns>
        public UserNameResponse GetUserName()
        {
            // Holding the shared lock keeps the cached certificate and the card from being used by
            // another operation while the name is read.
            lock(GlobalLock)
            {
                _logger.LogInformation($"GetUserName: Start ");
                UserNameResponse result;
                try
                {
                    // Created on both paths and disposed when the try block ends, even when the
                    // cached certificate makes selection unnecessary.
                    using var userSelector = new CertificateSelector(_logger);
                    var commonName = String.Empty;
                    
                    // With no cached certificate, one is selected from the card. With a cached
                    // one, the selection step is skipped entirely.
                    if (_actualAuthCert2Use == null)
                    {
                        var authCert = userSelector.SelectAuthCert();
                        _logger.LogInformation("{GetUserNameName}: authCert CertResponse {AuthCertResponse}", nameof(GetUserName), authCert);
                        if (authCert.ErrorState == CertResponse.ErrorStateEnum.Successful)
                        {
                            using var certificateApi = new CertificateApi(_logger);
                            // A selected certificate is only used if its key container name passes
                            // the check. Otherwise the call returns WrongKeyContainerName with an
                            // empty name.
                            if (certificateApi.CheckKeyContainerName(authCert.Certificate))
                            {
                                // The returned user name is the certificate's common name as read
                                // by CertificateApi.
                                commonName = certificateApi.GetCommonName(authCert.Certificate);
                                result = new UserNameResponse(UserNameResponse.ErrorStateEnum.Successful, commonName);
                                _logger.LogInformation("{GetUserNameName}: {UserNameResponse}", nameof(GetUserName), result);
                            }
                            else
                            {
                                result = new UserNameResponse(UserNameResponse.ErrorStateEnum.WrongKeyContainerName, string.Empty);
                                _logger.LogInformation("{GetUserNameName}: {UserNameResponse}", nameof(GetUserName), result);
                                return result;
                            }
                        }
                        else
                        {
                            // MultipleCertificates gets its own error state. Every other failed
                            // selection state is reported as NoAuthenticationCertificate.
                            if (authCert.ErrorState == CertResponse.ErrorStateEnum.MultipleCertificates)
                            {
                                result = new UserNameResponse(UserNameResponse.ErrorStateEnum.MultipleAuthenticationCertificates, string.Empty);
                                _logger.LogInformation("{GetUserNameName}: {UserNameResponse}", nameof(GetUserName), result);
                                return result;
                            }
                            result = new UserNameResponse(UserNameResponse.ErrorStateEnum.NoAuthenticationCertificate, string.Empty);
                            _logger.LogInformation("{GetUserNameName}: {UserNameResponse}", nameof(GetUserName), result);
                            return result;
                        }
                    }
                    else
                    {
                        // The cached certificate is checked again here, so a cache that fails the
                        // container name check still yields WrongKeyContainerName.
                        using var certificateApi = new CertificateApi(_logger);
                        if (certificateApi.CheckKeyContainerName(_actualAuthCert2Use))
                        {
                            commonName = certificateApi.GetCommonName(_actualAuthCert2Use);
                            result = new UserNameResponse(UserNameResponse.ErrorStateEnum.Successful, commonName);
                            _logger.LogInformation("{GetUserNameName}: {UserNameResponse}", nameof(GetUserName), result);
                        }
                        else
                        {
                            result = new UserNameResponse(UserNameResponse.ErrorStateEnum.WrongKeyContainerName, string.Empty);
                            _logger.LogInformation("{GetUserNameName}: {UserNameResponse}", nameof(GetUserName), result);
                            return result;
                        }
                    }
                    
                }
                catch (Exception e)
                {
                    // Any exception from selection or reading the name is wrapped with the
                    // exception attached, and the name is empty.
                    result = new UserNameResponse(UserNameResponse.ErrorStateEnum.Exception, string.Empty, e);
                    _logger.LogInformation("{GetUserNameName}: {UserNameResponse}", nameof(GetUserName), result);
                    return result;
                }
            
                _logger.LogInformation($"GetUserName: End ");
                return result;
            }
        }
        
        /// <summary>
        /// Encrypts a password using RSA encryption with a certificate.
        /// </summary>
        /// <param name="password">The password to encrypt.</param>
        /// <returns>An EncryptPasswordResponse containing the encrypted password.</returns>
        public EncryptPasswordResponse EncryptPassword(SecureString password)
        {
            // The whole operation runs under the shared lock, so the auth certificate, crypt
            // certificate and card state stay consistent from selection through encryption.
            lock (GlobalLock)
            {
                _logger.LogInformation("EncryptPassword: Start ");
                EncryptPasswordResponse result;
                // Starts empty so that every error response carries a non-null, zero-length array.
                byte[] encryptedPasswordCms = Array.Empty<byte>();
                try
                {
                    // Only the length is logged, never the content. A null password throws here
                    // and ends in the outer catch as an Exception response.
                    _logger.LogInformation("{EncryptPasswordName}: Parameter password.Length = {PasswordLength}",
                        nameof(EncryptPassword), password.Length);
                    // The plain UTF-8 bytes of the password live in this disposable and are
                    // released when the try block is left, on success and on every early return.
                    using var passwordToEncrypt = password.ToUnprotectedBytes(Encoding.UTF8);

                    X509Certificate2 authCert;
                    X509Certificate2 cryptCert;

                    // A cached certificate from Authenticate is reused as is. It is not checked
                    // again for its key container name.
                    if (_actualAuthCert2Use != null)
                    {
                        authCert = _actualAuthCert2Use;
                    }
                    else
                    {
                        // Failures during auth certificate selection map to Exception, which keeps
                        // them apart from the EncryptionError returned when the encryption itself
                        // fails.
                        try
                        {
                            using var userSelector = new CertificateSelector(_logger);
                            var authCertResponse = userSelector.SelectAuthCert();

                            _logger.LogInformation("{EncryptPasswordName}: authCert CertResponse = {AuthCertResponse}",
                                nameof(EncryptPassword), authCertResponse);
                            


                            if (authCertResponse.ErrorState == CertResponse.ErrorStateEnum.Successful)
                            {
                                using var certificateApi = new CertificateApi(_logger);
                                if (certificateApi.CheckKeyContainerName(authCertResponse.Certificate))
                                {
                                    authCert = authCertResponse.Certificate;
                                }
                                else
                                {
                                    result = new EncryptPasswordResponse(
                                        EncryptPasswordResponse.ErrorStateEnum.WrongKeyContainerName,
                                        encryptedPasswordCms);
                                    _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                                    return result;
                                }
                            }
                            else
                            {
                                // MultipleCertificates is reported separately. Any other failed
                                // state becomes NoAuthenticationCertificate.
                                if (authCertResponse.ErrorState == CertResponse.ErrorStateEnum.MultipleCertificates)
                                {
                                    result = new EncryptPasswordResponse(
                                        EncryptPasswordResponse.ErrorStateEnum.MultipleAuthenticationCertificates,
                                        encryptedPasswordCms);
                                    _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                                    return result;
                                }

                                result = new EncryptPasswordResponse(
                                    EncryptPasswordResponse.ErrorStateEnum.NoAuthenticationCertificate,
                                    encryptedPasswordCms);
                                _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                                return result;
                            }
                        }
                        catch (Exception ex)
                        {
                            result = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.Exception,
                                encryptedPasswordCms, ex);
                            _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                            return result;
                        }
                    }

                    try
                    {
                        using var userSelector = new CertificateSelector(_logger);
                        // The encryption certificate is selected relative to the authentication
                        // certificate, so this step needs authCert to be settled first.
                        var cryptCertResponse = userSelector.SelectCryptCert(authCert);

                        _logger.LogInformation("{EncryptPasswordName}: cryptCert CertResponse = {CryptCertResponse}",
                            nameof(EncryptPassword), cryptCertResponse);

                        if (cryptCertResponse.ErrorState == CertResponse.ErrorStateEnum.Successful)
                        {
                            using var certificateApi = new CertificateApi(_logger);
                            // The crypt certificate must pass the same container name check as the
                            // auth certificate.
                            if (certificateApi.CheckKeyContainerName(cryptCertResponse.Certificate))
                            {
                                // Encryption also requires that the user id in both certificates'
                                // key container names matches. A mismatch returns
                                // DifferentUserIdsInKeyContainerNames.
                                if (certificateApi.CompareUserIdInsideAKeyContainerNameForTwoCertificates(authCert,cryptCertResponse.Certificate))
                                {
                                    cryptCert = cryptCertResponse.Certificate;
                                }
                                else
                                {
                                    result = new EncryptPasswordResponse(
                                        EncryptPasswordResponse.ErrorStateEnum.DifferentUserIdsInKeyContainerNames,
                                        encryptedPasswordCms);
                                    _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                                    return result;
                                }
                            }
                            else
                            {
                                result = new EncryptPasswordResponse(
                                    EncryptPasswordResponse.ErrorStateEnum.WrongKeyContainerName,
                                    encryptedPasswordCms);
                                _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                                return result;
                            }
                        }
                        else
                        {
                            // MultipleCertificates maps to MultipleCryptCertificates. Any other
                            // failed state maps to NoCryptCertificate.
                            if (cryptCertResponse.ErrorState == CertResponse.ErrorStateEnum.MultipleCertificates)
                            {
                                result = new EncryptPasswordResponse(
                                    EncryptPasswordResponse.ErrorStateEnum.MultipleCryptCertificates,
                                    encryptedPasswordCms);
                                _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                                return result;
                            }

                            result = new EncryptPasswordResponse(
                                EncryptPasswordResponse.ErrorStateEnum.NoCryptCertificate,
                                encryptedPasswordCms);
                            _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions during crypt certificate selection are reported as Exception,
                        // not as EncryptionError.
                        result = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.Exception,
                            encryptedPasswordCms, ex);
                        _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                        return result;
                    }

                    try
                    {
                        using var smartCardOperations = new SmartCardOperations(_logger);
                        // Encrypt uses this same OID, so both methods build their CMS output with
                        // the same algorithm identifier.
                        var oidToUse = new Oid("2.16.840.1.101.3.4.1.42");
                        // Only cryptCert is passed in. authCert served only to select and validate
                        // the crypt certificate.
                        encryptedPasswordCms = smartCardOperations.EncryptCms(passwordToEncrypt, cryptCert, oidToUse);

                        result = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.Successful,
                            encryptedPasswordCms);
                        _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                    }
                    catch (Exception ex)
                    {
                        // Only a failure inside EncryptCms or while building the success response
                        // gets the EncryptionError state.
                        result = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.EncryptionError,
                            encryptedPasswordCms, ex);
                        _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                        return result;
                    }
                    finally
                    {
                        // The finally block runs on success and on failure. A certificate selected
                        // in this call is disposed, while the cached one must stay alive for later
                        // operations.
                        if (_actualAuthCert2Use == null)
                        {
                            authCert?.Dispose();
                        }

                        // The crypt certificate is always selected within this call, so it is
                        // always disposed here.
                        cryptCert?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Catches whatever escapes the inner blocks, for example a null password, and
                    // returns the still-empty CMS array.
                    result = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.Exception,
                        encryptedPasswordCms, ex);
                    _logger.LogInformation("{EncryptPasswordName}: {EncryptPasswordResponse}", nameof(EncryptPassword), result);
                }

                _logger.LogInformation("EncryptPassword: End ");
                return result;
            }
        }
        
        /// <summary>
        /// Decrypts a password using RSA decryption with a certificate.
        /// </summary>
        /// <param name="encryptedPasswordCms">The encrypted password in CMS digital envelope format.</param>
        /// <returns>A DecryptPasswordResponse containing the decrypted password.</returns>

        public DecryptPasswordResponse DecryptPassword(byte[] encryptedPasswordCms)
        {
            // The lock serialises decryption with every other card operation.
            lock (GlobalLock)
            {
                _logger.LogInformation($"DecryptPassword: Start ");
                DecryptPasswordResponse result;
                try
                {
                    // The ciphertext is logged as upper-case hex. Only the encrypted form is
                    // written out, never the plaintext.
                    var byteAsString = encryptedPasswordCms.ToHexStringUpperCase();
                    _logger.LogInformation("{DecryptPasswordName}: Parameter encryptedPasswordCms = {EncryptedPasswordCmsAsHexString}",
                        nameof(DecryptPassword), byteAsString);
                    // No certificate is selected here. The method does not read the cached
                    // certificate at all.
                    using var smartCardOperations = new SmartCardOperations(_logger);
                    // The decrypted bytes sit in a disposable holder, so they are released when
                    // the try block ends. Only the SecureString built from them lives on.
                    using var decryptedBytes = smartCardOperations.DecryptCms(encryptedPasswordCms);
                    // The bytes are read as UTF-8, which matches the encoding EncryptPassword uses
                    // for the password before encrypting it.
                    var password = decryptedBytes.Values.ToSecureString(Encoding.UTF8);
                    result = new DecryptPasswordResponse(DecryptPasswordResponse.ErrorStateEnum.Successful, password);
                    _logger.LogInformation("{DecryptPasswordName}: {DecryptPasswordResponse}", nameof(DecryptPassword), result);
                    
                }
                catch (Exception e)
                {
                    // Any failure, including a null or malformed CMS, yields DecryptionError with
                    // a new empty SecureString rather than null.
                    result = new DecryptPasswordResponse(DecryptPasswordResponse.ErrorStateEnum.DecryptionError, new SecureString(), e);
                    _logger.LogInformation("{Name}: {Value}", nameof(DecryptPassword), result);
                    return result;
                }
                
                _logger.LogInformation($"DecryptPassword: End ");
                return result;
            }
        }

        /// <summary>
        /// Encrypts a text using RSA encryption with a certificate.
        /// </summary>
        /// <param name="text">The text to encrypt.</param>
        /// <param name="pubCert">The public certificate base64 encoded.</param>
        /// <returns>An EncryptResponse containing the encrypted password as a CMS as base64 encoded string.</returns>
        public EncryptResponse Encrypt(SecureString text, string pubCert)
        {
            // Held for the whole call, including the certificate loading that comes before any try
            // block.
            lock (GlobalLock)
            {
                _logger.LogInformation($"Encrypt: Start ");

                // Only whether the length is above 1 is logged, which hides the actual length of
                // the secret.
                _logger.LogInformation("{EncryptName}: Parameter text.length {LengthIndicator}",
                        nameof(Encrypt), text.Length > 1 ? "> 1" : "=< 1");

                // The string's UTF-8 bytes go straight to the certificate loader. These steps sit
                // outside any try block, so a load failure or a null argument throws to the caller
                // instead of becoming an EncryptResponse.
                var decodedPubCertAsBytes = pubCert.ToBytes(Encoding.UTF8);
                var cryptCert = X509CertificateLoader.LoadCertificate(decodedPubCertAsBytes);
                
                _logger.LogInformation("{EncryptName}: Parameter pubCert Thumbprint = {CryptCertThumbprint}",
                    nameof(Encrypt), cryptCert.Thumbprint);
                
                // The plaintext bytes are released when the method returns, by the using
                // declaration.
                using var passwordToEncrypt = text.ToUnprotectedBytes(Encoding.UTF8);
                    
                X509Certificate2 authCert2Use;
                
                // An auth certificate must be available, either cached or freshly selected. The
                // encryption itself uses only the certificate passed in by the caller.
                if (_actualAuthCert2Use != null)
                {
                    authCert2Use = _actualAuthCert2Use;
                }
                else
                {
                    try
                    {
                        using var userSelector = new CertificateSelector(_logger);
                        var authCertResponse = userSelector.SelectAuthCert();
                        
                        _logger.LogInformation("{EncryptName}: authCert CertResponse (for oidToUse) = {AuthCertResponse}",
                            nameof(Encrypt), authCertResponse);

                        // Unlike EncryptPassword, every failed selection state and a failed
                        // container name check all map to EncryptionError with empty text.
                        if (authCertResponse.ErrorState == CertResponse.ErrorStateEnum.Successful)
                        {
                            using var certificateApi = new CertificateApi(_logger);
                            if (certificateApi.CheckKeyContainerName(authCertResponse.Certificate))
                            {
                                authCert2Use = authCertResponse.Certificate;
                            }
                            else
                            {
                                var result = new EncryptResponse(EncryptResponse.ErrorStateEnum.EncryptionError,String.Empty);
                                _logger.LogInformation("{EncryptName}: {EncryptResponse}", nameof(Encrypt), result);
                                return result;
                            }
                        }
                        else
                        {
                            var result = new EncryptResponse(EncryptResponse.ErrorStateEnum.EncryptionError,String.Empty);
                            _logger.LogInformation("{EncryptName}: {EncryptResponse}", nameof(Encrypt), result);
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions during selection are also reported as EncryptionError, with
                        // the exception attached.
                        var result = new EncryptResponse(EncryptResponse.ErrorStateEnum.EncryptionError,String.Empty, ex );
                        _logger.LogInformation("{EncryptName}: {EncryptResponse}", nameof(Encrypt), result);
                        return result;
                    }
                }

                // Declared outside the try block, so the catch can put whatever was produced into
                // the error response.
                var encryptedText = String.Empty;
               

                try
                {
                    using var smartCardOperations = new SmartCardOperations(_logger);
                    var oidToUse = new Oid("2.16.840.1.101.3.4.1.42");
                    
                    // The caller's certificate is the recipient, not a certificate from the card.
                    var encryptedTextAsCms = smartCardOperations.EncryptCms(passwordToEncrypt, cryptCert, oidToUse);
                    var byteAsString = encryptedTextAsCms.ToHexStringUpperCase();
                    
                    _logger.LogInformation("{EncryptName}: encryptedText as ByteArray = {EncryptedTextByteArrayAsHexString}",
                        nameof(Encrypt), byteAsString);
                    
                    encryptedText = Convert.ToBase64String(encryptedTextAsCms);
                    // The raw CMS bytes are zeroed once they have been turned into Base64. Only
                    // the string copy is kept.
                    Array.Clear(encryptedTextAsCms, 0, encryptedTextAsCms.Length);
                    
                    _logger.LogInformation("{EncryptName}: encryptedText as Base64 = {EncryptedText}",
                        nameof(Encrypt), encryptedText);
                    
                    var result = new EncryptResponse(EncryptResponse.ErrorStateEnum.Successful,encryptedText);
                    _logger.LogInformation("{EncryptName}: {EncryptResponse}", nameof(Encrypt), result);
                }
                catch (Exception ex)
                {
                    // A failure while encrypting or encoding returns the Exception state.
                    var result = new EncryptResponse(EncryptResponse.ErrorStateEnum.Exception,encryptedText, ex );
                    _logger.LogInformation("{EncryptName}: {EncryptResponse}", nameof(Encrypt), result);
                    return result;
                    
                }
                finally
                {
                    // A certificate selected in this call is disposed, and a cached one is kept.
                    if (_actualAuthCert2Use == null)
                    {
                        authCert2Use?.Dispose();
                    }

                    // The certificate loaded from the caller's string is owned by this method, so
                    // it is disposed on every path that reaches the try block.
                    cryptCert.Dispose();
                
                }
                
                _logger.LogInformation($"Encrypt: End ");
                // A new Successful response is returned with the same Base64 text as the one
                // logged inside the try block.
                return new EncryptResponse(EncryptResponse.ErrorStateEnum.Successful,encryptedText);
            }
        }
        
        /// <summary>
        /// Signs the provided data using the authentication certificate on the smart card.
        /// </summary>
        /// <param name="dataToSign">The data to be signed. May be null.</param>
        /// <returns>A SignResponse containing the signed data and the result of the signing operation.</returns>
        public SignResponse Sign(byte[] dataToSign)
        {
            // Signing runs under the same process-wide lock as every other card operation.
            lock (GlobalLock)
            {
                _logger.LogInformation($"Sign: Start ");
                SignResponse result;
                
                X509Certificate2 authCert2Use;
                // Shared empty payload for all error responses, so none of them carries null.
                var emptyResponse = string.Empty;
                var signedResponse = string.Empty;
                // Only whether the data is null is logged, never the data itself.
                _logger.LogInformation("{0}", dataToSign == null
                    ? "Sign: Parameter dataToSign == null."
                    : "Sign: Parameter dataToSign != null.");
                
                // Without a cached certificate, one is selected and checked here. With a cached
                // one, selection is skipped.
                if (_actualAuthCert2Use == null)
                {
                    try
                    {
                        using var userSelector = new CertificateSelector(_logger);
                        var authCertResponse = userSelector.SelectAuthCert();
                        
                        _logger.LogInformation("{SignName}: authCert CertResponse = {AuthCertResponse}",
                            nameof(Sign), authCertResponse);

                        if (authCertResponse.ErrorState == CertResponse.ErrorStateEnum.Successful)
                        {
                            using var certificateApi = new CertificateApi(_logger);
                            if (certificateApi.CheckKeyContainerName(authCertResponse.Certificate))
                            {
                                authCert2Use = authCertResponse.Certificate;
                            }
                            else
                            {
                                result = new SignResponse(SignResponse.ErrorStateEnum.WrongKeyContainerName,
                                    emptyResponse);
                                _logger.LogInformation("{SignName}: {SignResponse}", nameof(Sign), result);
                                return result;
                            }
                        }
                        else
                        {
                            // NoCertificate and any unlisted failure state both end as
                            // NoAuthenticationCertificate. Only MultipleCertificates differs.
                            if (authCertResponse.ErrorState == CertResponse.ErrorStateEnum.NoCertificate)
                            {
                                result = new SignResponse(SignResponse.ErrorStateEnum.NoAuthenticationCertificate,
                                    emptyResponse );
                                _logger.LogInformation("{SignName}: {SignResponse}", nameof(Sign), result);
                                return result;
                            }
                            if (authCertResponse.ErrorState == CertResponse.ErrorStateEnum.MultipleCertificates)
                            {
                                result = new SignResponse(SignResponse.ErrorStateEnum.MultipleAuthenticationCertificates,
                                    emptyResponse);
                                _logger.LogInformation("{SignName}: {SignResponse}", nameof(Sign), result);
                                return result;
                            }

                            result = new SignResponse(SignResponse.ErrorStateEnum.NoAuthenticationCertificate,
                                emptyResponse);
                            _logger.LogInformation("{SignName}: {SignResponse}", nameof(Sign), result);
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        result = new SignResponse(SignResponse.ErrorStateEnum.Exception, emptyResponse, ex );
                        _logger.LogInformation("{SignName}: {SignResponse}", nameof(Sign), result);
                        return result;
                    }
                }
                else
                {
                    authCert2Use = _actualAuthCert2Use;
                }
                
                try
                {
                    using var smartCardOperations = new SmartCardOperations(_logger);
                    // The data goes to SignCms unchanged, including when it is null, as the
                    // parameter documentation allows.
                    var signedBytes = smartCardOperations.SignCms(dataToSign,authCert2Use);
                    // The signature is returned as Base64, and the byte array is zeroed right
                    // after encoding.
                    signedResponse = Convert.ToBase64String(signedBytes);
                    Array.Clear(signedBytes, 0, signedBytes.Length);
                    result = new SignResponse(SignResponse.ErrorStateEnum.Successful, signedResponse );
                    // The local copy is cleared once the response holds the value.
                    signedResponse = string.Empty;
                    _logger.LogInformation("{SignName}: {SignResponse}", nameof(Sign), result);
                }
                catch (Exception ex)
                {
                    // A signing failure gets SigningError, which is distinct from the Exception
                    // state used for selection failures.
                    result = new SignResponse(SignResponse.ErrorStateEnum.SigningError, signedResponse, ex );
                    _logger.LogInformation("{SignName}: {SignResponse}", nameof(Sign), result);
                    return result;
                }
                finally
                {
                    // Only a certificate selected in this call is disposed. A cached one keeps
                    // serving later calls.
                    if (_actualAuthCert2Use == null)
                    {
                        authCert2Use?.Dispose();
                    }
                }    
                
                _logger.LogInformation($"Sign: End ");
                return result;
            }
        }

        /// <summary>
        /// Verifies the provided signature using the authentication certificate on the smart card.
        /// </summary>
        /// <param name="signResponse">The signature data to be verified.</param>
        /// <returns>A VerifyResponse containing the result of the verification.</returns>
        public VerifyResponse Verify(SignResponse signResponse)
        {
            // Verification holds the shared lock as well.
            lock (GlobalLock)
            {
                _logger.LogInformation($"Verify: Start ");
                _logger.LogInformation("{VerifyName}: Parameter SignResponse = {SignResponse}.",
                    nameof(Verify), signResponse);
                VerifyResponse result;
 
                // Decoding happens outside the try block, so a null signResponse or a malformed
                // Base64 string throws to the caller.
                var signed = Convert.FromBase64String(signResponse.Response);
                try
                {
                    using var smartCardOperations = new SmartCardOperations(_logger);
                    // Success is signalled by the absence of an exception. Any thrown error
                    // becomes an Exception response with false.
                    smartCardOperations.VerifyCms(signed);
                    Array.Clear(signed, 0, signed.Length);
                    result = new VerifyResponse(VerifyResponse.ErrorStateEnum.Successful, true);
                    _logger.LogInformation("{VerifyName}: {VerifyResponse}", nameof(Verify), result);
                }
                catch (Exception ex)
                {
                    result = new VerifyResponse(VerifyResponse.ErrorStateEnum.Exception, false, ex );
                    _logger.LogInformation("{VerifyName}: {VerifyResponse}", nameof(Verify), result);
                    return result;
                }
                finally
                {
                    // Runs on both paths, so the decoded signature bytes are zeroed even when
                    // verification throws.
                    Array.Clear(signed, 0, signed.Length);
                }

                _logger.LogInformation($"Verify: End ");
                return result;
            }
        }
        
        /// <summary>
        /// Authenticates using the provided PIN or certificate.
        /// If no certificate is provided, attempts to select an authentication certificate from the smart card.
        /// </summary>
        /// <param name="pin">The PIN for authentication.</param>
        /// <param name="certificate">The X509Certificate2 object to use for authentication. If null, the method will attempt to select a certificate from the smart card.</param>
        /// <returns>An AuthenticateResponse object indicating the result of the authentication attempt.</returns>
        public AuthenticateResponse Authenticate(SecureString pin, X509Certificate2 certificate)
        {
            // The whole authentication, including caching the certificate, happens under the lock.
            // Other operations never see a half-set cache.
            lock (GlobalLock)
            {
                _logger.LogInformation($"Authenticate: Start");
                AuthenticateResponse result;
                
                X509Certificate2 cert2Use;
                
                // Without a caller-supplied certificate, one is selected from the card and must
                // pass the container name check. A supplied certificate is used without that
                // check.
                if (certificate == null)
                {
                    try
                    {
                        // This log line is inside the try block, so a null pin here yields an
                        // Exception response.
                        _logger.LogInformation("{AuthenticateName}: Parameter pin.length {LengthIndicator}",
                            nameof(Authenticate), pin.Length > 1 ? "> 1" : "=< 1");
                        using var userSelector = new CertificateSelector(_logger);
                        var authCertResponse = userSelector.SelectAuthCert();

                        _logger.LogInformation("{AuthenticateName}: authCert CertResponse = {AuthCertResponse}",
                            nameof(Authenticate), authCertResponse);

                        if (authCertResponse.ErrorState == CertResponse.ErrorStateEnum.Successful)
                        {
                            using var certificateApi = new CertificateApi(_logger);
                            if (certificateApi.CheckKeyContainerName(authCertResponse.Certificate))
                            {
                                cert2Use = authCertResponse.Certificate;
                            }
                            else
                            {
                                result = new AuthenticateResponse(
                                    AuthenticateResponse.ErrorStateEnum.WrongKeyContainerName, false);
                                _logger.LogInformation("{AuthenticateName}: {AuthenticateResponse}",
                                    nameof(Authenticate), result);
                                return result;
                            }
                        }
                        else
                        {
                            if (authCertResponse.ErrorState == CertResponse.ErrorStateEnum.NoCertificate)
                            {
                                result = new AuthenticateResponse(
                                    AuthenticateResponse.ErrorStateEnum.NoAuthenticationCertificate, false);
                                _logger.LogInformation("{AuthenticateName}: {AuthenticateResponse}",
                                    nameof(Authenticate), result);
                                return result;
                            }
                            // With several candidate certificates, the list is passed back in the
                            // response, and a caller can supply one of them as the certificate
                            // argument in a second call.
                            if (authCertResponse.ErrorState == CertResponse.ErrorStateEnum.MultipleCertificates)
                            {
                                result = new AuthenticateResponse(
                                    AuthenticateResponse.ErrorStateEnum.MultipleAuthenticationCertificates,
                                    null, authCertResponse.Certificates);
                                _logger.LogInformation("{AuthenticateName}: {AuthenticateResponse}", nameof(Authenticate),
                                    result);
                                return result;
                            }
                            // Any other failed selection state is treated like NoCertificate.
                            result = new AuthenticateResponse(
                                AuthenticateResponse.ErrorStateEnum.NoAuthenticationCertificate, false);
                            _logger.LogInformation("{AuthenticateName}: {AuthenticateResponse}",
                                nameof(Authenticate), result);
                            return result; 
                        }
                    }
                    catch (Exception ex)
                    {
                        result = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.Exception, false, ex);
                        _logger.LogInformation("{AuthenticateName}: {AuthenticateResponse}",
                            nameof(Authenticate), result);
                        return result;
                    }
                }
                else
                {
                    cert2Use = certificate;
                }

                try
                {
                    using var smartCardOperations = new SmartCardOperations(_logger);
                    // Authentication succeeds when this call returns without throwing.
                    smartCardOperations.Authentication(cert2Use,pin);
                    // The cache is written only after a successful authentication. A failed
                    // attempt leaves any earlier cached certificate in place.
                    _actualAuthCert2Use = cert2Use;
                    // The response also carries the certificate used, whether it was selected here
                    // or supplied by the caller.
                    result = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.Successful, true, null, cert2Use);
                    _logger.LogInformation("{AuthenticateName}: {AuthenticateResponse}",
                        nameof(Authenticate), result);
                }
                catch (Exception ex)
                {
                    // Failure of the card authentication itself is also reported as Exception,
                    // with false.
                    result = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.Exception, false, ex);
                    _logger.LogInformation("{AuthenticateName}: {AuthenticateResponse}",
                        nameof(Authenticate), result);
                    return result;
                }

                _logger.LogInformation("Authenticate: End ");
                return result;
            }
        }

        /// <summary>
        /// Occurs when the smart card state changes.
        /// </summary>
        public event EventHandler<SmartCardState> SmartCardStateChanged;
        
        /// <summary>
        /// Occurs when the keyboard mode changes.
        /// </summary>
        public event EventHandler<KeyboardMode> KeyboardModeChanged;

        /// <summary>
        /// Handles smart card state changes and resets the actual authentication certificate if the state changes.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="scState">The new state of the smart card.</param>
        private void SmartcardStateEventHandler(object sender, SmartCardState scState)
        {
            // Removed and Changed invalidate the cached certificate, so the next operation selects
            // again from the card. Other states leave the cache untouched.
            if(scState == SmartCardState.Removed || scState == SmartCardState.Changed)
            {
                _actualAuthCert2Use = null;
            }
            
            // Every state is forwarded to this service's subscribers with the service as sender,
            // whether or not the cache was cleared.
            SmartCardStateChanged?.Invoke(this, scState);
        }
        
        /// <summary>
        /// Handles keyboard mode changes and triggers the corresponding event.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="kbMode">The new keyboard mode.</param>
        private void KeyboardModeEventHandler(object sender, KeyboardMode kbMode)
        {
            // Relays the mode unchanged, with this service as sender in place of the host API.
            KeyboardModeChanged?.Invoke(this, kbMode);
        }
        
        /// <summary>
        /// Releases all resources used by the <see cref="SmartCardService"/> class.
        /// </summary>
        public void Dispose()
        {
            _logger.LogInformation("Dispose");
            // Dispose(true) only records the disposed state. The host API handlers stay attached
            // and the cached certificate is not released here.
            Dispose(true);
            // Once disposed explicitly, the finalizer no longer needs to run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="SmartCardService"/> and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A repeated call returns at once, so calling Dispose more than once does nothing
            // further.
            if (_isDisposed)
            {
                return;
            }

            // This flag is the only state this method changes, for both values of disposing.
            _isDisposed = true;
        }
        /// <summary>
        /// Finalizes an instance of the <see cref="SmartCardService"/> class.
        /// </summary>
        ~SmartCardService()
        {
            // The finalizer path passes false and, like the explicit path, only sets the flag.
            Dispose(false);
        }
    }
}
