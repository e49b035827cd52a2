/*
 * Keeps encrypted EBICS passwords in the user settings, grouped by smart card and keyed by the
 * card's serial number. Encryption and decryption go through the smart card adapter. Lookups,
 * saves and deletes run on the thread pool and work on the SmartCards dictionary of the settings
 * service. Reads and saves use the serial number the adapter currently reports, while deletes
 * search every stored card.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Torderel.Security.SmartVerify.Shared.Contract;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.Shared.Services;
public class EbicsPasswordService : IEbicsPasswordService {
  private readonly ILogger<EbicsPasswordService> logger;
  private readonly ISmartCardServiceAdapter smartCardServiceAdapter;
  private readonly IUserSettingsService userSettingsService;
  /// <summary>
  /// Only Dispose(bool) sets or reads this flag, and this class releases no resource when it is
  /// set.
  /// </summary>
  private bool isDisposed;

  public EbicsPasswordService(
    ILogger<EbicsPasswordService> logger,
    IUserSettingsService userSettingsService,
    ISmartCardServiceAdapter smartCardServiceAdapter) {
    this.logger = logger;
    this.userSettingsService = userSettingsService;
    this.smartCardServiceAdapter = smartCardServiceAdapter;

    this.logger.LogInformation("Constructor");
  }

  public void Dispose() {
    logger.LogInformation("Dispose");

    Dispose(disposing: true);
    GC.SuppressFinalize(this);
  }

  public async Task<string> GetEncryptedPasswordAsync(string ebicsId) {
    logger.LogInformation("{0} EBICS ID: {1}", nameof(GetEncryptedPasswordAsync), ebicsId);

    // The lookup runs on the thread pool. ConfigureAwait(true) resumes on the captured context,
    // such as a UI thread, so the caller continues there.
    var result = await Task.Run(
      () => GetEncryptedPassword(ebicsId)).
      ConfigureAwait(true);

    logger.LogInformation("End: {0}", nameof(GetEncryptedPasswordAsync));
    return result;
  }

  public async Task<SecureString> DecryptPasswordAsync(string encryptedPassword) {
    logger.LogInformation("DecryptPasswordAsync");

    // A null or empty input returns an empty SecureString without calling the adapter.
    // GetEncryptedPasswordAsync returns an empty string when no entry is found, so that case lands
    // here too.
    var password = new SecureString();
    if (!string.IsNullOrEmpty(encryptedPassword)) {
      password = await smartCardServiceAdapter.DecryptPasswordAsync(encryptedPassword).ConfigureAwait(true);
    }

    logger.LogInformation("End: {0}", nameof(DecryptPasswordAsync));
    return password;
  }

  public async Task SavePasswordAsync(
    string ebicsId,
    string ebicsName,
    SecureString password) {
    logger.LogInformation("{0} EBICS ID: {1}", nameof(SavePasswordAsync), ebicsId);
    // The password is encrypted first, and the entry is then filed under the serial number the
    // adapter reports afterwards.
    var encryptedPassword = await smartCardServiceAdapter.EncryptPasswordAsync(password).ConfigureAwait(true);
    var smartCardId = smartCardServiceAdapter.SerialNumber;

    await Task.Run(
      () => {
        SavePassword(ebicsId, ebicsName, smartCardId, encryptedPassword);
      })
      .ConfigureAwait(true);

    logger.LogInformation("End: {0}", nameof(SavePasswordAsync));
  }

  public async Task DeletePasswordAsync(string ebicsId) {
    logger.LogInformation("{0} EBICS ID: {1}", nameof(DeletePasswordAsync), ebicsId);
    await Task.Run(
      () => {
        DeletePassword(ebicsId);
      })
      .ConfigureAwait(true);
    logger.LogInformation("End: {0}", nameof(DeletePasswordAsync));
  }

  protected virtual void Dispose(bool disposing) {
    if (disposing && !isDisposed) {
      isDisposed = true;
    }
  }

  private void DeletePassword(string ebicsId) {
    logger.LogInformation("Begin: {0}", nameof(DeletePassword));
    foreach (var smartCard in userSettingsService.SmartCards.Values) {
      // The static Equals compares the two strings by value, and null matches null.
      var entity = smartCard.Passwords.EbicsPasswords.FirstOrDefault(x => Equals(x.EbicsId, ebicsId));
      if (entity != null) {
        smartCard.Passwords.EbicsPasswords.Remove(entity);
        // Only the first match is removed. A duplicate EbicsId stored under another card stays in
        // place.
        break;
      }
    }

    logger.LogInformation("End: {0}", nameof(DeletePassword));
  }

  private void SavePassword(
    string ebicsId,
    string ebicsName,
    string smartCardId,
    string encryptedPassword) {
    logger.LogInformation("Begin: {0}", nameof(SavePassword));

    // For a known card, an existing entry only gets its encrypted password replaced and keeps its
    // old EbicsName. Otherwise a new entry is added.
    if (userSettingsService.SmartCards.TryGetValue(smartCardId, out var smartCard)) {
      var ebicsPassword = smartCard.Passwords.EbicsPasswords.FirstOrDefault(x => Equals(x.EbicsId, ebicsId));
      if (ebicsPassword != null) {
        ebicsPassword.EncryptedPassword = encryptedPassword;
      }
      else {
        smartCard.Passwords.EbicsPasswords.
          Add(CreateEbicsPassword(ebicsId, ebicsName, encryptedPassword));
      }
    }
    else {
      // If this serial number was added after the TryGetValue check, TryAdd returns false and the
      // password is not stored.
      userSettingsService.SmartCards.TryAdd(
        smartCardId,
        new Services.UserSettingsServiceDtos.SmartCard {
          SerialNumber = smartCardId,
          Passwords = new Services.UserSettingsServiceDtos.Passwords {
            EbicsPasswords = new System.Collections.Generic.List<Services.UserSettingsServiceDtos.EbicsPassword> {
              CreateEbicsPassword(ebicsId, ebicsName, encryptedPassword)
            }
          }
        });
    }

    logger.LogInformation("End: {0}", nameof(SavePassword));
  }

  private static Services.UserSettingsServiceDtos.EbicsPassword CreateEbicsPassword(
    string ebicsId,
    string ebicsName,
    string encryptedPassword) {
    return new Services.UserSettingsServiceDtos.EbicsPassword {
      EbicsId = ebicsId,
      EbicsName = ebicsName,
      EncryptedPassword = encryptedPassword
    };
  }

  private string GetEncryptedPassword(string ebicsId) {
    logger.LogInformation("Begin: {0}", nameof(GetEncryptedPassword));
    string result = string.Empty;
    var smartCardId = smartCardServiceAdapter.SerialNumber;
    // A blank serial number or an unknown card yields an empty string. For example, with no card
    // reporting a serial, the result is "" and DecryptPasswordAsync turns it into an empty
    // SecureString.
    if (!string.IsNullOrWhiteSpace(smartCardId) && userSettingsService.SmartCards.TryGetValue(smartCardId, out var smartCard)) {
      var ebicsPassword = smartCard.Passwords.EbicsPasswords.FirstOrDefault(x => Equals(x.EbicsId, ebicsId));
      if (ebicsPassword != null) {
        result = ebicsPassword.EncryptedPassword;
      }
    }

    logger.LogInformation("End: {0}", nameof(GetEncryptedPassword));
    return result;
  }
}
