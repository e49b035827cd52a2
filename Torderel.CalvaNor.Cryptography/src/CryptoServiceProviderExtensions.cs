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
  /// Extends certain methods for <see cref="CryptoServiceProvider"/>
  /// </summary>
  public static class CryptoServiceProviderExtensions
  {
    /// <summary>
    /// Reads a per-provider value under the machine-wide CryptoAPI provider defaults key;
    /// defaultValue is returned when the key exists but the value does not.
    /// </summary>
    /// <param name="csp">the instance whose registry setting is to be read</param>
    /// <returns>the value or throws otherwise an exception</returns>
    /// <exception cref="CryptographicException"/> source of exceptions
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
    /// <remarks>
    /// Provides the value stored in the `TransactionTimeoutMilliseconds` registry value data, if not existing, the constant
    /// value of 1500, otherwise 0. 
    /// Services from `Microsoft.Basecsp` suffers from an issue, when there are fast accessed cryptographic transactions, when
    /// the last transaction is not finished. Subsequently transactions will be blocking.
    /// </remarks>
    internal static int GetTransactionTimeoutMilliseconds(this CryptoServiceProvider csp)
    {
      if (csp.Provider != CryptoServiceProvider.MicrosoftBaseSmartCardCryptoProvider.Provider)
      {
        return 0;
      }

      return GetRegistrySetting<int>(csp, "TransactionTimeoutMilliseconds", 1500);
    }

    /// <summary>
    /// checks whether the given provider can be acquired.
    /// </summary>
    /// <param name="csp">the instance to be queried for being able to be acquired</param>
    /// <exception cref="CryptographicException">source of exceptions</exception>
    [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Torderel.CalvaNor.Cryptography.Native.Advapi32.SafeCryptContextHandle.#Close()")]
    private static void ThrowIfNotAcquirable(this CryptoServiceProvider csp, CryptographicContext cryptographicContext)
    {
      // The acquire is always silent, so probing a provider never raises a PIN prompt.
      var acquireContextFlags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);

      try
      {
        // A null container with no verify-context flag opens the default container. The
        // handle is closed at once because only whether the acquire succeeds matters.
        Crypt.AcquireContext(null, csp.Provider, csp.ProviderType, acquireContextFlags).Close();
      }
      catch (CryptographicException ex) when (ex.KeyContainerCouldNotOpened())
      {
        // this means, the system does ok, but this provecontext need further process and is no problem
      }
    }

    /// <summary>
    /// Queries the cryptographic key of the given crypto service provider with given container name and key specification. 
    /// </summary>
    /// <param name="csp">the instance to be queried for a specific cryptographic key</param>
    /// <param name="cryptographicContext">user or machine key to be queried</param>
    /// <param name="containerName">the container name in where to look for the key, null for the default container name</param>
    /// <param name="keySpec">key specification of signature or exchange</param>
    /// <returns>the cryptographic key</returns>
    /// <exception cref="CryptographicException">source of exceptions</exception>
    [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", MessageId = "System.ArgumentNullException.#ctor(System.String,System.String)")]
    public static CryptographicKey QueryCryptographicKey(
      this CryptoServiceProvider csp,
      CryptographicContext cryptographicContext,
      string containerName,
      KeyNumber keySpec)
    {
      // Fails early with the provider's own error before a named container is opened.
      ThrowIfNotAcquirable(csp, cryptographicContext);

      return _QueryCryptographicKey(csp, cryptographicContext, containerName, keySpec);
    }

    private static CryptographicKey _QueryCryptographicKey(
      this CryptoServiceProvider csp,
      CryptographicContext cryptographicContext,
      string containerName,
      KeyNumber keySpec)
    {
      var acquireContextFlags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);

      // The acquire stays silent. A card that needs a PIN makes this throw instead of
      // prompting.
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
      // COSS API reports not signal for unknown HardwareStationController devices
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
    /// Please notice, that querying all containers without access rights for the keys of a specific
    /// provider may lead to a dialogue of prompting for a PIN or asking for blocking access (SUN Java). 
    /// This behaviour cannot be influenced by the client, because the bypassing QueryContextParameter with
    /// the constant Api.KeyExchangeKeypair will prompt for a PIN or asking for blocking access. 
    /// </summary>
    /// <param name="csp">the instance to be queried for all cryptographic keys of all container names</param>
    /// <param name="cryptographicContext">user or machine key to be queried</param>
    /// <param name="containerName">the container name in where to look for the keys</param>
    public static CryptographicKeyCollection QueryCryptographicKeys(this CryptoServiceProvider csp, CryptographicContext cryptographicContext, string containerName)
    {
      ThrowIfNotAcquirable(csp, cryptographicContext);

      return _QueryCryptographicKeys(csp, cryptographicContext, containerName);
    }

    private static CryptographicKeyCollection _QueryCryptographicKeys(this CryptoServiceProvider csp, CryptographicContext cryptographicContext, string containerName)
    {
      var cryptographicKeys = new CryptographicKeyCollection();
      var acquireContextFlags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);
      
      try
      {
        // container name null will acquire the default container for this provider
        using (var hProvider = Crypt.AcquireContext(containerName, csp.Provider, csp.ProviderType, acquireContextFlags))
        {
          // Every KeyNumber value is tried; a container usually holds only some of them.
          // do not change the enum querying order here, the key collection must sorted exchange firstly then the signature i.e. 1 then 2.
          var keySpecs = Enum.GetValues(typeof(KeyNumber));
          var keys = new List<CryptographicKey>();
          foreach (var keySpec in keySpecs)
          {
            try
            {
              keys.Add(_QueryCryptographicKey(csp, cryptographicContext, containerName, hProvider, (KeyNumber)keySpec));
            }
            catch (CryptographicException ex) when (ex.KeyDoesNotExist() || ex.KeyHasBadType())
            {
              // Key doesn't exist, these are a valid states for a container of a service provider.
              // Missing keys and keys of a bad type are skipped; any other error leaves the
              // container without keys (see the catch below).
              // siegel and stuff... 
              // for reset pin restore: there are unknown container without
              // keys number or with invalid algorithm!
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
        // container name is malformed,... nothing to do anything
      }

      return cryptographicKeys;
    }

    /// <summary>
    /// Queries all cryptographic keys of all active cryptographic containers with its legacy key specifications.
    /// Please notice, that querying all containers without access rights for the keys of a specific provider
    /// may lead to a dialogue to prompt PIN or to ask for blocking access to the security device (SUN Java implementation). 
    /// This behaviour cannot be influenced by the client, because the bypassing QueryContextParameter (!!! for CNG only !!!) with
    /// the constant Api.KeyExchangeKeypair (!!! for KeyNumber.EXCHANGE_KEY only !!!) will prompt for a PIN or ask for blocking access. 
    /// </summary>
    /// <param name="csp">the instance to be queried</param>
    /// <param name="cryptographicContext">user or machine key to be queried</param>
    /// <exception cref="CryptographicException">source of exceptions</exception>
    public static CryptographicKeyCollection QueryCryptographicKeys(this CryptoServiceProvider csp, CryptographicContext cryptographicContext)
    {
      ThrowIfNotAcquirable(csp, cryptographicContext);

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
      ThrowIfNotAcquirable(csp, cryptographicContext);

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

      // query all private keys with synchron access to avoid unnecessary smart card blinking 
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
