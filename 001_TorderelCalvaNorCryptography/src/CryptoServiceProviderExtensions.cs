using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.Native.Advapi32;
using Torderel.CalvaNor.Cryptography.X509Certificates;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography
{
  /// <summary>
  /// Extension methods over a CryptoAPI provider that list its containers and keys, each with
  /// algorithm, length, implementation type and certificate.
  /// </summary>
  public static class CryptoServiceProviderExtensions
  {
    /// <summary>
    /// Reads a per-provider value under the machine-wide CryptoAPI provider defaults key;
    /// defaultValue is returned when the key exists but the value does not.
    /// </summary>
    private static T GetRegistrySetting<T>(this CryptoServiceProvider csp, string name, T defaultValue)
    {
      var value = Microsoft.Win32.Registry.GetValue(
        $"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography\\Defaults\\Provider\\{csp.Provider}",
        name,
        defaultValue);

      // Registry.GetValue returns null only when the key itself is missing, so a missing provider
      // key surfaces as REGDB_E_KEYMISSING.
      if (value == null)
      {
        throw new CalvaNorCryptographicException($"registry key not found: {name}",
          new CalvaNorCryptographicException(Define.REGDB_E_KEYMISSING));
      }

      // No conversion is attempted, so a DWORD value matches int, while a string value holding
      // digits is rejected as REGDB_E_INVALIDVALUE.
      if (value is T)
      {
        return (T)value;
      }
      else
      {
        throw new CalvaNorCryptographicException($"registry value is not type of: {typeof(T).Name}",
          new CalvaNorCryptographicException(Define.REGDB_E_INVALIDVALUE));
      }
    }

    /// <summary>
    /// Only the Microsoft Base Smart Card Crypto Provider has this setting; every other provider
    /// yields 0, so callers then wait only their own margin.
    /// </summary>
    internal static int GetTransactionTimeoutMilliseconds(this CryptoServiceProvider csp)
    {
      if (csp.Provider != CryptoServiceProvider.MicrosoftBaseSmartCardCryptoProvider.Provider)
      {
        return 0;
      }

      return GetRegistrySetting<int>(csp, "TransactionTimeoutMilliseconds", 1500);
    }

    [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Torderel.CalvaNor.Cryptography.Native.Advapi32.SafeCryptContextHandle.#Close()")]
    private static void IsAcquireable(this CryptoServiceProvider csp, CryptographicContext cryptographicContext)
    {
      var acquireContextFlags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);

      try
      {
        Crypt.AcquireContext(null, csp.Provider, csp.ProviderType, acquireContextFlags).Close();
      }
      catch (CryptographicException ex) when (ex.KeyContainerCouldNotOpened())
      {
        // this means, the system does ok, but this provecontext need further process and is no problem
      }
    }

    [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", MessageId = "System.ArgumentNullException.#ctor(System.String,System.String)")]
    public static CryptographicKey QueryCryptographicKey(
      this CryptoServiceProvider csp,
      CryptographicContext cryptographicContext,
      string containerName,
      KeyNumber keySpec)
    {
      // Fails early with the provider's own error before a named container is opened.
      IsAcquireable(csp, cryptographicContext);

      return _QueryCryptographicKey(csp, cryptographicContext, containerName, keySpec);
    }

    private static CryptographicKey _QueryCryptographicKey(
      this CryptoServiceProvider csp,
      CryptographicContext cryptographicContext,
      string containerName,
      KeyNumber keySpec)
    {
      var acquireContextFlags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);

      using (var hProvider = Crypt.AcquireContext(containerName, csp.Provider, csp.ProviderType, acquireContextFlags))
      {
        return _QueryCryptographicKey(csp, cryptographicContext, containerName, hProvider, keySpec);
      }
    }

    private static CryptographicKey _QueryCryptographicKey(
      this CryptoServiceProvider csp,
      CryptographicContext cryptographicContext,
      string containerName,
      SafeCspProviderHandle hProvider,
      KeyNumber keySpec)
    {
      // Throws when the container has no key of this spec; the listing caller relies on that to
      // skip missing key specs.
      var hKey = Crypt.GetUserKey(hProvider, keySpec);
      var keyAlgorithm = Crypt.GetUserKeyAlgorithm(hKey);

      ProviderImplementation implementation;
      try
      {
        implementation = Crypt.GetImplementionFlags(hProvider);
      }
      catch (CryptographicException ex)
      {
        // Providers that do not report implementation flags are still listed, as Unknown, instead
        // of failing the whole key.
        if (ex.ObjectOrPropertyNotFound())
        {
          //signpad backward compatibility
          implementation = ProviderImplementation.Unknown;
        }
        else
        {
          throw;
        }
      }

      var keyLength = Crypt.GetUserKeyLength(hKey);

      X509Certificate2 certificate = null;
      try
      {
        certificate = Crypt.GetUserKeyCertificate(hKey);
      }
      catch (CryptographicException ex) when (ex.ObjectOrPropertyNotFound() || ex.KeyHasBadType())
      {
        // signpad backward compatibility
      }

      // The key carries no certificate property, so the certificate store is searched for one
      // bound to this provider, container and key spec.
      if (certificate == null)
      {
        using (var keyLookup = new KeyCertificateLookup(cryptographicContext))
        {
          certificate = keyLookup.Find(csp.Provider, csp.ProviderType, containerName, keySpec);
        }
      }

      return CryptographicKey.Create(
        cryptographicContext,
        csp.Provider, csp.ProviderType,
        containerName, keySpec, keyAlgorithm,
        implementation, keyLength,
        certificate);
    }

    /// <summary>
    /// Lists every key in one named container; an unopenable container gives an empty collection,
    /// not an exception.
    /// </summary>
    public static CryptographicKeyCollection QueryCryptographicKeys(this CryptoServiceProvider csp, CryptographicContext cryptographicContext, string containerName)
    {
      IsAcquireable(csp, cryptographicContext);

      return _QueryCryptographicKeys(csp, cryptographicContext, containerName);
    }

    private static CryptographicKeyCollection _QueryCryptographicKeys(this CryptoServiceProvider csp, CryptographicContext cryptographicContext, string containerName)
    {
      var cryptographicKeys = new CryptographicKeyCollection();
      var acquireContextFlags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);
      
      try
      {
        using (var hProvider = Crypt.AcquireContext(containerName, csp.Provider, csp.ProviderType, acquireContextFlags))
        {
          // Every KeyNumber value is tried; a container usually holds only some of them.
          var keySpecs = Enum.GetValues(typeof(KeyNumber));
          var keys = new List<CryptographicKey>();
          foreach (var keySpec in keySpecs)
          {
            try
            {
              var cryptographicKey = _QueryCryptographicKey(csp, cryptographicContext, containerName, hProvider, (KeyNumber)keySpec);

              keys.Add(cryptographicKey);
            }
            catch (CryptographicException ex)
            {
              // Missing and malformed keys are skipped alike; only the KeyDoesNotExist check
              // decides nothing, as any CryptographicException here is swallowed.
              if (!ex.KeyDoesNotExist())
              {
                ex.KeyHasBadType();
                // siegel and stuff... 
                // for reset pin restore: there are unknown container without
                // keys number or with invalid algorithm!
              }
            }
          }

          // Keys are added only after all specs were tried, so a failure in opening the container
          // leaves the collection empty.
          cryptographicKeys.AddRange(keys);
        }
      }
      catch (CryptographicException)
      {
        // no cryptographic keys ...
      }

      return cryptographicKeys;
    }

    public static CryptographicKeyCollection QueryCryptographicKeys(this CryptoServiceProvider csp, CryptographicContext cryptographicContext)
    {
      IsAcquireable(csp, cryptographicContext);

      return _QueryCryptographicKeys(csp, cryptographicContext);
    }
    
    private static CryptographicKeyCollection _QueryCryptographicKeys(this CryptoServiceProvider csp, CryptographicContext cryptographicContext)
    {
      return _QueryCryptographicKeys(csp, cryptographicContext, new CryptographicKeyStoreParams());

    }

    /// <summary>
    /// Lists the keys of all containers that match the filter in parameters.
    /// </summary>
    internal static CryptographicKeyCollection QueryCryptographicKeys(this CryptoServiceProvider csp, 
      CryptographicContext cryptographicContext, CryptographicKeyStoreParams parameters)
    {
      IsAcquireable(csp, cryptographicContext);

      return _QueryCryptographicKeys(csp, cryptographicContext, parameters);
    }
    
    private static CryptographicKeyCollection _QueryCryptographicKeys(this CryptoServiceProvider csp, CryptographicContext cryptographicContext, CryptographicKeyStoreParams parameters)
    {
      var cryptographicKeys = new CryptographicKeyCollection();

      var acquireContextFlags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);
      // A verify context needs no container and prompts for nothing, which is enough to read flags
      // and enumerate container names.
      acquireContextFlags |= AcquireContextFlags.CRYPT_VERIFYCONTEXT;

      List<string> names;

      using (var hProvider = Crypt.AcquireContext(null, csp.Provider, csp.ProviderType, acquireContextFlags))
      {
        ProviderImplementation providerImplementation;
        try
        {
          providerImplementation = Crypt.GetImplementionFlags(hProvider);
        }
        catch (CryptographicException ex)
        {
          if (ex.ObjectOrPropertyNotFound())
          {
            //signpad backward compatibility
            providerImplementation = ProviderImplementation.Unknown;
          }
          else
          {
            throw;
          }
        }


        // A provider of an excluded implementation type is skipped without enumerating its
        // containers.
        if (!parameters.ContainsProviderImplementation(providerImplementation))
        {
          return cryptographicKeys;
        }

        // Names are copied out so that the verify context is closed before each container is
        // opened with its own handle.
        names = Crypt.EnumContainers(hProvider);
      }

      foreach (var containerName in names)
      {
        if (parameters.ContainsContainerOrKeyName(containerName))
        {
          // Each container is opened again with its own handle; one failing container gives no
          // keys and does not stop the rest.
          cryptographicKeys.AddRange(_QueryCryptographicKeys(csp, cryptographicContext, containerName));
        }
      }

      return cryptographicKeys;
    }



  }
}
