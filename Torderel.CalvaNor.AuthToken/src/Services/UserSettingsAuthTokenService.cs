/*
 * Persists proxy settings for the current user as a JSON file in a configuration directory and
 * exposes them as SecureProxySettings, with the password held in a SecureString. The constructor
 * resolves the file path and starts with defaults. LoadAsync first moves a legacy settings file to
 * the new path if one exists, then deserializes the file and copies its proxy values into
 * ProxySettings, decrypting the password. SaveAsync does the reverse: it copies ProxySettings into
 * the file model, encrypts the password with Windows data protection for the current user and
 * writes the JSON. Values read before LoadAsync are the defaults.
 */
using Torderel.CalvaNor.AuthToken.Contract;
using Torderel.CalvaNor.Cryptography;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.CalvaNor.Info;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Torderel.CalvaNor.AuthToken.Services
{
    /// <summary>
    /// Handles the file based User Settings.
    /// </summary>
    public class UserSettingsAuthTokenService : IUserSettingsAuthTokenService, IDisposable
    {
        private readonly ILogger<UserSettingsAuthTokenService> logger;
        /// <summary>
        /// Camel-case names, indented output and nulls left out when writing; the same options are
        /// used for reading, so property names in the file are expected in camel case.
        /// </summary>
        private readonly JsonSerializerOptions jsonSerializerOptions;
        /// <summary>
        /// File model; LoadAsync replaces it as a whole and SaveAsync updates it from
        /// ProxySettings.
        /// </summary>
        private UserSettingsAuthToken userSettings;
        /// <summary>
        /// Full path of the JSON file, or null or empty when the configuration directory could not
        /// be resolved; LoadAsync then skips all file access.
        /// </summary>
        private readonly string fileName;
        private bool isDisposed;
        /// <summary>
        /// Constructor of the <see cref="UserSettingsAuthTokenService"/> class.
        /// </summary>
        /// <param name="logger">Main Logger</param>
        public UserSettingsAuthTokenService(ILogger<UserSettingsAuthTokenService> logger)
        {
            this.logger = logger;
            this.logger.LogInformation("Constructor");
            try
            {
                // Note: This is the folder in which the user can store configurations that will roam/sync across machines and different TORDEREL apps.
                this.fileName = UserInfo.GetTorderelConfigurationDir(TorderelComponentId.CalvaNorCompactClient, true);
                // Appends the file name only to a non-empty directory, so an empty result stays
                // empty.
                if (!string.IsNullOrEmpty(this.fileName))
                {
                    this.fileName += @"\usersettings.AuthToken.json";
                }
            }
            catch (Exception ex)
            {
                // A failure to resolve the directory is logged and leaves the path unset instead
                // of failing construction.
                this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Exception on GetTorderelConfigurationDir"));
            }

            this.jsonSerializerOptions = new JsonSerializerOptions()
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            // Defaults used until a file is loaded: version 1 and the ProxySettings class
            // defaults, SystemProxy and port 8080.
            this.userSettings = new UserSettingsAuthToken
            {
                Version = 1
            };

            // The public view starts with its own defaults and is filled from the file model only
            // by LoadProxySettings.
            this.ProxySettings = new SecureProxySettings();

        }

        #region Public Properties

        /// <summary>
        /// Collection of proxy settings.
        /// </summary>
        public SecureProxySettings ProxySettings { get; set; }

        #endregion


        /// <summary>
        /// Loads the user settings (async).
        /// </summary>
        /// <returns>Task</returns>
        public async Task LoadAsync()
        {
            this.logger.LogInformation("LoadAsync");
            if (!string.IsNullOrEmpty(this.fileName))
            {
                // A legacy settings file under the roaming application data folder is moved to the
                // new path by copying and then deleting it.
                var legacyFile = Environment.ExpandEnvironmentVariables(@"%APPDATA%\TORDEREL\KONFIG\CalvaNorCompact\UserSettings.json");
                try
                {
                    if (File.Exists(legacyFile))
                    {
                        this.logger.LogInformation("Convert User settings file: {0}", legacyFile);
                        // File.Copy does not overwrite, so if the new file already exists it
                        // throws, the error is logged and the legacy file is kept.
                        File.Copy(legacyFile, this.fileName);
                        File.Delete(legacyFile);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - on converting user settings from: {0} to {1}"), legacyFile, this.fileName);
                }

                try
                {
                    this.logger.LogInformation("Load User settings file: {0}", this.fileName);
#pragma warning disable CA2024 // Do not use StreamReader.EndOfStream in async methods
                    // A missing file or directory is logged as a warning and other errors as
                    // errors; in each case the file model held before the call is kept.
                    await using var fs = File.OpenRead(this.fileName);
#pragma warning restore CA2024 // Do not use StreamReader.EndOfStream in async methods
                    // Resumes on the captured context; the deserialized object replaces the whole
                    // file model, so fields absent from the JSON take their class defaults.
                    var newUserSettings = await JsonSerializer.DeserializeAsync<UserSettingsAuthToken>(fs, this.jsonSerializerOptions).ConfigureAwait(true);
                    this.userSettings = newUserSettings!;
                    this.logger.LogInformation("User settings loaded successfully");
                }
                catch (JsonException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Error on deserializing {0}"), this.fileName);
                }
                catch (FileNotFoundException ex)
                {
                    this.logger.LogWarning(string.Concat("Warning - ", ex.Message, " - on loading user settings from: {0}"), this.fileName);
                }
                catch (DirectoryNotFoundException ex)
                {
                    this.logger.LogWarning(string.Concat("Warning - ", ex.Message, " - on loading user settings from: {0}"), this.fileName);
                }
                catch (Exception ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - on loading user settings from: {0}"), this.fileName);
                }
            }

            // Runs whether or not a file was read, so ProxySettings shows the defaults when
            // nothing was loaded.
            this.LoadProxySettings();

            this.logger.LogInformation("End: {0}", nameof(LoadAsync));
        }

        /// <summary>
        /// Saves the user settings (async).
        /// </summary>
        /// <returns>Task</returns>
        public async Task SaveAsync()
        {
            this.logger.LogInformation("SaveAsync");
            // Copies the public values into the file model first, encrypting the password, so the
            // JSON holds only the protected form.
            this.SaveProxySettings();
            try
            {
                this.logger.LogInformation("Save User settings file: {0}", this.fileName);
                // The directory is created if missing; any exception here, including one caused by
                // an unset path, is caught and logged, not rethrown.
                var path = Path.GetDirectoryName(this.fileName);
                var directoryInfo = new DirectoryInfo(path!);
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                    this.logger.LogInformation("Created directory: {0}", path);
                }

                // File.Create truncates an existing file, so each save fully replaces the previous
                // content.
                await using var fs = File.Create(this.fileName);
                await JsonSerializer.SerializeAsync(fs, this.userSettings, this.jsonSerializerOptions).ConfigureAwait(true);
                this.logger.LogInformation("User settings saved successfully");
            }
            catch (Exception ex)
            {
                this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Exception on saving user settings to: {0}"), this.fileName);
            }

            this.logger.LogInformation("End: {0}", nameof(SaveAsync));
        }

        #region Disposable Implementation Pattern (see Microsoft Developer Documentation)

        /// <summary>
        /// Disposes the instance.
        /// </summary>
        public void Dispose()
        {
            this.logger.LogInformation("Dispose");
            // Dispose of unmanaged resources.
            this.Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the instance.
        /// </summary>
        /// <param name="disposing">If true all resources should be disposed.</param>
        protected virtual void Dispose([SuppressMessage("", "RCS1175", Justification = "IOC false positiv")] bool disposing)
        {
            // Nothing is held, so disposing only sets the flag.
            if (disposing && !this.isDisposed)
            {
                // Note disposing has been done.
                this.isDisposed = true;
            }
        }
        #endregion Disposable Implementation Pattern

        #region Private Helper

        /// <summary>
        /// Copies every field from the file model into the existing ProxySettings object; the
        /// password becomes a new SecureString, which is empty if decoding fails.
        /// </summary>
        private void LoadProxySettings()
        {
            this.ProxySettings.UserName = this.userSettings.ProxySettings.UserName;
            this.ProxySettings.BypassOnLocal = this.userSettings.ProxySettings.BypassOnLocal;
            this.ProxySettings.Hostname = this.userSettings.ProxySettings.Hostname;
            this.ProxySettings.Port = this.userSettings.ProxySettings.Port;
            this.ProxySettings.UserPassword = this.Unprotect(this.userSettings.ProxySettings.UserPassword);
            this.ProxySettings.ProxyMode = this.userSettings.ProxySettings.ProxyMode;
        }

        /// <summary>
        /// Reverse of LoadProxySettings, storing the password as Base64 text of its protected
        /// bytes.
        /// </summary>
        private void SaveProxySettings()
        {
            this.userSettings.ProxySettings.UserName = this.ProxySettings.UserName;
            this.userSettings.ProxySettings.BypassOnLocal = this.ProxySettings.BypassOnLocal;
            this.userSettings.ProxySettings.Hostname = this.ProxySettings.Hostname;
            this.userSettings.ProxySettings.Port = this.ProxySettings.Port;
            this.userSettings.ProxySettings.UserPassword = this.Protect(this.ProxySettings.UserPassword);

            this.userSettings.ProxySettings.ProxyMode = this.ProxySettings.ProxyMode;
        }

        /// <summary>
        /// Turns the password into UTF-8 bytes through the holder returned by ToUnprotectedBytes,
        /// which is disposed at the end of the scope, encrypts them with ProtectedData for the
        /// current Windows user and returns Base64 text. A blank password, or any of the caught
        /// errors, yields an empty string, so the file then stores no password.
        /// </summary>
        private string Protect(SecureString unprotectedPassword)
        {
            var base64String = string.Empty;

            if (!unprotectedPassword.IsNullOrWhiteSpace())
            {
                try
                {
                    using var bytes = unprotectedPassword.ToUnprotectedBytes(new UTF8Encoding());
                    // No additional entropy is passed, and with the CurrentUser scope decryption
                    // requires the same Windows user.
                    var protectedPassword = ProtectedData.Protect(bytes.Values!, null, DataProtectionScope.CurrentUser);
                    base64String = Convert.ToBase64String(protectedPassword);
                }
                catch (ArgumentNullException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Protect password was not possible. Empty password ist used."));
                }
                catch (FormatException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Protect password was not possible. Empty password ist used."));
                }
                catch (CryptographicException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Protect password was not possible. Empty password ist used."));
                }
                catch (NotSupportedException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Protect password was not possible. Empty password ist used."));
                }
                catch (OutOfMemoryException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Protect password was not possible. Empty password ist used."));
                }
                catch (EncoderFallbackException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Protect password was not possible. Empty password ist used."));
                }
            }

            return base64String;
        }

        /// <summary>
        /// Reverses Protect: decodes the Base64 text, passes the bytes to ToUnprotectedBytes with
        /// the current-user scope and rebuilds a SecureString from them as UTF-8. Blank input is
        /// logged and returns an empty SecureString; invalid Base64 raises FormatException, which
        /// is caught like the other listed errors and also gives an empty SecureString.
        /// </summary>
        private SecureString Unprotect(string protectedPasswordBase64)
        {
            // Returned as is when the input is blank or decoding fails.
            var unprotectedPassword = new SecureString();

            if (!string.IsNullOrWhiteSpace(protectedPasswordBase64))
            {
                try
                {
                    using var bytes = Convert.FromBase64String(protectedPasswordBase64).ToUnprotectedBytes(DataProtectionScope.CurrentUser);
                    unprotectedPassword = bytes.Values!.ToSecureString(new UTF8Encoding());
                }
                catch (ArgumentNullException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Unprotect password was not possible. Empty password ist used."));
                }
                catch (FormatException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Unprotect password was not possible. Empty password ist used."));
                }
                catch (CryptographicException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Unprotect password was not possible. Empty password ist used."));
                }
                catch (NotSupportedException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Unprotect password was not possible. Empty password ist used."));
                }
                catch (OutOfMemoryException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Unprotect password was not possible. Empty password ist used."));
                }
                catch (DecoderFallbackException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Unprotect password was not possible. Empty password ist used."));
                }
                catch (ArgumentException ex)
                {
                    this.logger.LogError(string.Concat("Error (Exception) - ", ex.Message, " - Unprotect password was not possible. Empty password ist used."));
                }
            }
            else
            {
                this.logger.LogInformation("Proxy Password empty.");
            }

            return unprotectedPassword;
        }
        #endregion
    }
}
