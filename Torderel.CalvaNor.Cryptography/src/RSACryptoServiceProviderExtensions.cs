using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.Native.Advapi32;
using Torderel.CalvaNor.Cryptography.X509Certificates;
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography
{
  /// <exclude />
  public static class RSACryptoServiceProviderExtensions
  {
    /// <summary>
    /// Maps a persisted CryptoAPI RSA key back to its stored key description.
    /// </summary>
    public static RSACryptographicKey GetCryptographicKey(this RSACryptoServiceProvider rsa)
    {
      System.ArgumentNullException.ThrowIfNull(rsa, nameof(rsa));

      if (String.IsNullOrEmpty(rsa.CspKeyContainerInfo.KeyContainerName))
      {
        throw new InvalidOperationException($"rsa keys without container name (e.g. ephemeral keys) are not supported by {nameof(GetCryptographicKey)}");
      }

      // Context follows the container's key store, not the caller's.
      var cryptographicContext = rsa.CspKeyContainerInfo.MachineKeyStore ?
        CryptographicContext.Machine : CryptographicContext.User;

      // explicitly enable access to cryptographic keys of not authenticated containers when having Administrator rights
      // do not set CRYPT_VERIFYCONTEXT flag for private keys
      var acquireContextFlags = Torderel.CalvaNor.Cryptography.Native.Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);

      using (var hProvider = Torderel.CalvaNor.Cryptography.Native.Crypt.AcquireContext(
        rsa.CspKeyContainerInfo.KeyContainerName, rsa.CspKeyContainerInfo.ProviderName,
        (ProviderType)rsa.CspKeyContainerInfo.ProviderType, acquireContextFlags))
      {
        ProviderImplementation implementation;
        try
        {
          implementation = Torderel.CalvaNor.Cryptography.Native.Crypt.GetImplementionFlags(hProvider);
        }
        catch (CryptographicException ex)
        {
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

        using (var hKey = Torderel.CalvaNor.Cryptography.Native.Crypt.GetUserKey(hProvider, rsa.CspKeyContainerInfo.KeyNumber))
        {
          var keyLength = Torderel.CalvaNor.Cryptography.Native.Crypt.GetUserKeyLength(hKey);

          X509Certificate2 certificate;
          try
          {
            certificate = Torderel.CalvaNor.Cryptography.Native.Crypt.GetUserKeyCertificate(hKey);
          }
          catch (CryptographicException ex) when (ex.ObjectOrPropertyNotFound() || ex.KeyHasBadType())
          {
            // signpad backward compatibility
            certificate = null;
          }

          return CryptographicKey.Create(cryptographicContext,
            rsa.CspKeyContainerInfo.ProviderName, (ProviderType)rsa.CspKeyContainerInfo.ProviderType,
            rsa.CspKeyContainerInfo.KeyContainerName, rsa.CspKeyContainerInfo.KeyNumber,
            KeyAlgorithm.Rsa, implementation, keyLength, certificate) as RSACryptographicKey;
        }
      }
    }

    /// <summary>
    /// An empty key password makes the provider prompt for the PIN, unless NoPrompt is set.
    /// verify the the PIN for SCard or PIN Pad (STAR CONTROLLER) devices.
    /// PIN pad is a device connected to a desktop computer. It works like a SmartCard: it has a key built-in, but the PIN resides with the user.
    /// The private keys path has the signature and the key exchange key path.
    /// For SHA256without1Prikey: a single keyPair is used for signature and key exchange and the path is null.
    /// </summary>
    /// <param name="rsa">the instance to be verified for</param>
    /// <param name="silentMode">value to control invocation of prompt for missing PIN</param>
    /// <exception cref="CryptographicException">source of exceptions</exception>
    public static void VerifyKeyPassword(this RSACryptoServiceProvider rsa, SilentMode silentMode)
    {
      System.ArgumentNullException.ThrowIfNull(rsa, nameof(rsa));

      if (String.IsNullOrEmpty(rsa.CspKeyContainerInfo.KeyContainerName))
      {
        throw new InvalidOperationException($"rsa keys without key container name (e.g. non-persistent or ephemeral keys) are not supported by {nameof(VerifyKeyPassword)}");
      }

      var cspParameters = new CspParameters(rsa.CspKeyContainerInfo.ProviderType, rsa.CspKeyContainerInfo.ProviderName, rsa.CspKeyContainerInfo.KeyContainerName)
      {
        Flags = CspProviderFlags.UseExistingKey | (rsa.CspKeyContainerInfo.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags),
        KeyNumber = (int)rsa.CspKeyContainerInfo.KeyNumber,
        KeyPassword = new SecureString()
      };

      if (SilentMode.On == silentMode)
      {
        cspParameters.Flags |= CspProviderFlags.NoPrompt;
      }

      // Opening the key is the check; a wrong PIN throws from the constructor.
      // here we get a systemexception with "PIN is incorrect" because not acquireable
      using (new RSACryptoServiceProvider(cspParameters)) { }
    }

    /// <summary>
    /// verify the the PIN for SCard or PIN Pad (STAR CONTROLLER) devices.
    /// PIN pad is a device connected to a desktop computer. It works like a SmartCard: it has a key built-in, but the PIN resides with the user.
    /// The private keys path has the signature and the key exchange key path.
    /// For SHA256without1Prikey: a single keyPair is used for signature and key exchange and the path is null.
    /// </summary>
    /// <param name="rsa">the instance to be verified for</param>
    /// <param name="silentMode">value to control invocation of prompt for missing PIN</param>
    /// <exception cref="CryptographicException">source of exceptions</exception>
    public static void VerifyKeyPassword(this RSACryptoServiceProvider rsa, SecureString pin, SilentMode silentMode)
    {
      System.ArgumentNullException.ThrowIfNull(rsa, nameof(rsa));

      if (String.IsNullOrEmpty(rsa.CspKeyContainerInfo.KeyContainerName))
      {
        throw new InvalidOperationException($"rsa keys without key container name (e.g. non-persistent or ephemeral keys) are not supported by {nameof(VerifyKeyPassword)}");
      }

      var cspParameters = new CspParameters(rsa.CspKeyContainerInfo.ProviderType, rsa.CspKeyContainerInfo.ProviderName, rsa.CspKeyContainerInfo.KeyContainerName)
      {
        Flags = CspProviderFlags.UseExistingKey | (rsa.CspKeyContainerInfo.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags),
        KeyNumber = (int)rsa.CspKeyContainerInfo.KeyNumber,
        KeyPassword = pin
      };

      if (SilentMode.On == silentMode)
      {
        cspParameters.Flags |= CspProviderFlags.NoPrompt;
      }

      using (new RSACryptoServiceProvider(cspParameters)) { }
    }

    public static void ResetTorderelSmartcardPin(this RSACryptoServiceProvider rsa)
    {
      System.ArgumentNullException.ThrowIfNull(rsa, nameof(rsa));

      // the case to reset the pin is always false interpretable, therefore we have to throw the SCARD_E_INVALID_PARAMETER explictly 
      try
      {
        // The reset PIN must be rejected; acceptance is reported as SCARD_E_INVALID_PARAMETER.
        rsa.VerifyKeyPassword(TorderelResetPinCachePin.SecureString, SilentMode.On);

        throw new CalvaNorCryptographicException(Define.SCARD_E_INVALID_PARAMETER);
      }
      catch (CryptographicException ex)
      {
        if (ex.SmartcardPinIsWrong())
        {
          // Only the base smart card provider has a timeout; others yield 0, so the wait is 50 ms.
          int transactionTimeoutMilliseconds = new CryptoServiceProvider(rsa.CspKeyContainerInfo.ProviderName, (ProviderType)rsa.CspKeyContainerInfo.ProviderType).GetTransactionTimeoutMilliseconds();
          System.Threading.Thread.Sleep(transactionTimeoutMilliseconds + 50);
        }
        else
        {
          throw;
        }
      }
    }
  }
}
