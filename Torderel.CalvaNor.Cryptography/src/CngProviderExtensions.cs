using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.X509Certificates;
using Microsoft.Win32;
using NCryptApi = Torderel.CalvaNor.Cryptography.Native.NCryptApi;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography;

#pragma warning disable CS1591
/// <summary>
/// Provides extensions for <see cref="CngProvider"/>
/// </summary>
public static class CngProviderExtensions
{
  #region Methods

  /// <summary>
  /// Reads a provider's value under the machine-wide Cryptography\Providers key. A null result
  /// means the key path itself is missing, because a missing value returns the default; a value of
  /// the wrong registry type throws instead of falling back.
  /// </summary>
  private static T GetRegistrySetting<T>(this CngProvider cngProvider, string name, T defaultValue)
  {
    object result = Registry.GetValue($@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Cryptography\Providers\{cngProvider.Provider}", name, defaultValue);
    if (result == null)
    {
      throw new CalvaNorCryptographicException(Define.REGDB_E_KEYMISSING);
    }

    // The stored value must already have type T; a REG_DWORD comes back as int, so T = int
    // matches it and a string value fails the check.
    if (result is T castedResult)
    {
      return castedResult;
    }

    throw new CalvaNorCryptographicException(Define.REGDB_E_INVALIDVALUE);
  }

  /// <summary>
  /// Only the smart card key storage provider gets a timeout; every other provider returns 0, and
  /// callers must treat 0 as no timeout.
  /// </summary>
  internal static int GetTransactionTimeoutMilliseconds(this CngProvider cngProvider)
  {
    if (cngProvider.Provider != CngProvider.MicrosoftSmartCardKeyStorageProvider.Provider)
    {
      return 0;
    }

    // The default is 1500 ms when the value is absent; a value stored as another type than a
    // 32-bit int throws.
    return cngProvider.GetRegistrySetting("TransactionTimeoutMilliseconds", 1500);
  }

  /// <summary>
  /// Returns a collection with all keys provided by the given provider
  /// </summary>
  public static CryptographicKeyCollection QueryCryptographicKeys(this CngProvider cngProvider, CryptographicContext cryptographicContext)
  {
    return cngProvider.QueryCryptographicKeys(cryptographicContext, new CryptographicKeyStoreParams());
  }

  /// <summary>
  /// Returns a collection with all keys provided by the given provider matching the given parameters
  /// </summary>
  /// <remarks>
  /// Opens the provider silently and lists each key with its length, implementation flags and
  /// certificate, if any; the provider handle is released when the method returns.
  /// </remarks>
  internal static CryptographicKeyCollection QueryCryptographicKeys(this CngProvider cngProvider, CryptographicContext cryptographicContext, CryptographicKeyStoreParams parameters)
  {
    CryptographicKeyCollection result = new CryptographicKeyCollection();
    // The silent flag keeps opening the provider from showing any UI, so enumeration can run
    // without a user present.
    using (NCryptApi.SafeCngProviderHandle providerHandle = NCrypt.OpenProvider(cngProvider.Provider, NCryptApi.OpenStorageProviderFlags.NCRYPT_SILENT_FLAG))
    {
      ProviderImplementation providerImplementationFlags;
      try
      {
        providerImplementationFlags = NCrypt.GetImplementationFlags(providerHandle);
      }
      catch (CryptographicException ex)
      {
        // Provider unterstützt Implementation flags noch nicht
        if (!ex.ObjectOrPropertyNotFound())
        {
          throw;
        }
        // A provider that lacks the implementation flags property is not skipped; it is recorded
        // as Unknown and filtered like any other.
        providerImplementationFlags = ProviderImplementation.Unknown;
      }

      // Checked before enumerating keys, so a provider that is filtered out costs no key
      // enumeration.
      if (!parameters.ContainsProviderImplementation(providerImplementationFlags))
      {
        // provider implementation wurde nicht gefunden
        return result;
      }

      // Keys are listed in the given context, which tells whether user or machine keys are seen.
      List<NCryptApi.NCryptKeyName> keyNameList = NCrypt.EnumKeys(providerHandle, cryptographicContext);

      // Created lazily and at most once per call, only when some key lacks a certificate, and
      // disposed in the finally block even when a key fails.
      KeyCertificateLookup? keyCertificateLookup = null;
      try
      {
        foreach (var keyName in keyNameList)
        {
          if (parameters.ContainsContainerOrKeyName(keyName.Name))
          {
            // Keys are opened silently as well, so a smart card never prompts for a PIN while only
            // metadata is read.
            NCryptApi.OpenKeyFlags openKeyFlags = NCrypt.GetOpenKeyFlags(SilentMode.On, cryptographicContext);
            using (NCryptApi.SafeCngKeyHandle keyHandle = NCrypt.OpenCngKeyHandle(providerHandle, keyName.Name, keyName.KeyNumber, openKeyFlags))
            {
              uint keyLength = NCrypt.GetKeyLength(keyHandle);

              X509Certificate2? keyCertificate = null;
              try
              {
                // versucht das Zertifikat vom Key zu lesen
                keyCertificate = NCrypt.GetKeyCertificate(keyHandle);
              }
              catch (CryptographicException ex)
              {
                // typischer fall: Provider unterstützt GetKeyCertificate noch nicht (alter Provider)
                if (!ex.ObjectOrPropertyNotFound())
                {
                  throw;
                }
              }

              // This also covers a provider that supports the property but has no certificate for
              // this key.
              if (keyCertificate == null)
              {
                // Provider liefert kein Zertifikat zum Key. Deshalb durchsuchen wir selbst.
                keyCertificateLookup = keyCertificateLookup ?? new KeyCertificateLookup(cryptographicContext);
                // The result may still be null; the key is added either way, with an empty
                // certificate.
                keyCertificate = keyCertificateLookup.Find(cngProvider.Provider, ProviderType.Cng, keyName.Name);
              }

              // Any other CryptographicException from opening or reading a key aborts the whole
              // enumeration, and no partial collection is returned.
              // Each key handle is disposed before the next key is opened, so at most one key is
              // open at a time.
              result.Add(CryptographicKey.Create(cryptographicContext, cngProvider.Provider, ProviderType.Cng, keyName.Name, keyName.KeyNumber, keyName.AlgId.ToKeyAlgorithm(), providerImplementationFlags, keyLength, keyCertificate));
            }
          }
        }
      }
      finally
      {
        keyCertificateLookup?.Dispose();
      }
    }

    return result;
  }

  #endregion
}
