using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.Native.NCryptApi;
using Torderel.CalvaNor.Cryptography.X509Certificates;
using Torderel.CalvaNor.Foundation;
using Torderel.CalvaNor.Foundation.DataStructures;
using Torderel.CalvaNor.Foundation.System.Native;
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography
{
  /// <exclude />
  public static class RSACngExtensions
  {
    /// <summary>
    /// Passed as property options so the key property is set without UI.
    /// </summary>
    private const CngPropertyOptions NCryptSilentFlag = (CngPropertyOptions)Define.NCRYPT_SILENT_FLAG;

    /// <summary>
    /// Maps a persisted CNG RSA key back to its stored key description in a provider.
    /// </summary>
    public static RSACryptographicKey GetCryptographicKey(this RSACng rsa)
    {
      ArgumentNullException.ThrowIfNull(rsa, nameof(rsa));

      // Without a provider or key name the key cannot be found again by enumeration.
      if (rsa.Key.Provider == null)
      {
        throw new InvalidOperationException($"rsa keys without provider are not supported by {nameof(GetCryptographicKey)}");
      }

      if (String.IsNullOrEmpty(rsa.Key.KeyName))
      {
        throw new InvalidOperationException($"rsa keys without key name (e.g. non-persistent or ephemeral keys) are not supported by {nameof(GetCryptographicKey)}");
      }

      CryptographicContext cryptographicContext;
      try
      {
        cryptographicContext = Torderel.CalvaNor.Cryptography.Native.NCrypt.IsMachineKey(rsa.Key.Handle) ?
        CryptographicContext.Machine : CryptographicContext.User;
      }
      catch (CryptographicException)
      {
        // IsMachineKey is not available on Mono
        cryptographicContext = CryptographicContext.User;
      }

      ProviderImplementation implementation;
      // COSS API reports not signal for unknown HardwareStationController devices
      try
      {
        implementation = Native.NCrypt.GetImplementationFlags(rsa.Key.ProviderHandle);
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

      KeyNumber keyNumber;
      uint keyLength;
      X509Certificate2 certificate;

      {
        var openStorageProviderFlags = Torderel.CalvaNor.Cryptography.Native.NCrypt.GetOpenStorageProviderFlags(SilentMode.On, cryptographicContext);

        using (var hProvider = Torderel.CalvaNor.Cryptography.Native.NCrypt.OpenProvider(rsa.Key.Provider.Provider, openStorageProviderFlags))
        {
          var keys = Torderel.CalvaNor.Cryptography.Native.NCrypt.EnumKeys(hProvider, cryptographicContext);
          // The legacy key number is known only from enumeration, so the name must match exactly
          // one entry.
          // if has to be unqiue, see OperationalProcedure of CalvaNor Security Provider
          var keyNames = keys.FindAll(item => item.Name == rsa.Key.KeyName);
          if (keyNames.Count > 1)
          {
            throw new InvalidOperationException("rsa key name is not unique");
          }
          if (keyNames.Count == 0)
          {
            throw new InvalidOperationException("rsa key name not found");
          }
          keyNumber = keyNames[0].KeyNumber;
        }
      }

      keyLength = Torderel.CalvaNor.Cryptography.Native.NCrypt.GetKeyLength(rsa.Key.Handle);

      try
      {
        certificate = Torderel.CalvaNor.Cryptography.Native.NCrypt.GetKeyCertificate(rsa.Key.Handle);
      }
      catch (CryptographicException ex)
      {
        // A key without a certificate property is returned with a null certificate; no store
        // lookup is done here.
        if (ex.ObjectOrPropertyNotFound())
        {
          certificate = null;
        }
        else
        {
          throw;
        }
      }

      return CryptographicKey.Create(cryptographicContext,
        rsa.Key.Provider.Provider, ProviderType.Cng, rsa.Key.KeyName, keyNumber,
        KeyAlgorithm.Rsa, implementation, keyLength, certificate) as RSACryptographicKey;
    }

    /// <summary>
    /// Checks the card PIN through a fresh key handle, so state on the caller's handle stays
    /// untouched.
    /// verify the the PIN for SCard or PIN Pad (STAR CONTROLLER) devices.
    /// PIN pad is a device connected to a desktop computer. It works like a SmartCard: it has a key built-in, but the PIN resides with the user.
    /// Acquiring the context requires the PIN. The private keys path has the signature and the key exchange key path.
    /// For SHA256without1Prikey: a single keyPair is used for signature and key exchange and the path is null.
    /// </summary>
    /// <param name="rsa">the instance to be verified for</param>
    /// <param name="silentMode">value to control invocation of prompt for missing PIN</param>
    /// <exception cref="CryptographicException">source of exceptions</exception>
    public static void VerifySmartcardPin(this RSACng rsa, SilentMode silentMode)
    {
      ArgumentNullException.ThrowIfNull(rsa, nameof(rsa));
      using (var tmpRsaForPinVerify = GetCryptographicKey(rsa).GetRSA(silentMode))
      {
  #pragma warning disable CA1859
        if (tmpRsaForPinVerify is RSACng cngKeyForPinVerification)
  #pragma warning restore CA1859
        {
          // in Windows 7 SP1 this provokes a interactive windows prompt 'asking' for pin input for
          // in providers 'Microsoft Base Smart Card Crypto Provider' or 'TORDEREL SmartCard Provider'
          var pinUnicode = new byte[] { };
          // An empty PIN value makes the provider ask for the PIN itself, unless silent mode
          // suppresses the prompt.
          cngKeyForPinVerification.Key.SetProperty(new CngProperty("SmartCardPin", pinUnicode, NCryptSilentFlag));
        }
        else
        {
          throw new InvalidOperationException($"{nameof(tmpRsaForPinVerify)} is not of expected type {nameof(RSACng)}: {tmpRsaForPinVerify.GetType()}");
        }
      }
    }

    /// <summary>
    /// verify the the PIN for SCard or PIN Pad (STAR CONTROLLER) devices.
    /// PIN pad is a device connected to a desktop computer. It works like a SmartCard: it has a key built-in, but the PIN resides with the user.
    /// Acquiring the context requires the PIN. The private keys path has the signature and the key exchange key path.
    /// For SHA256without1Prikey: a single keyPair is used for signature and key exchange and the path is null.
    /// </summary>
    /// <param name="rsa">the instance to be verified for</param>
    /// <param name="silentMode">value to control invocation of prompt for missing PIN</param>
    /// <exception cref="CryptographicException">source of exceptions</exception>
    public static void VerifySmartcardPin(this RSACng rsa, SecureString pin, SilentMode silentMode)
    {
      ArgumentNullException.ThrowIfNull(rsa, nameof(rsa));

      // The PIN is copied to unmanaged Unicode memory and pinned bytes, both zeroed on dispose.
      using (var handlePin = SafeZeroSecureStringHandle.AllocGlobalUnicode(pin))
      using (var bytesPin = handlePin.GetZeroPinnedByteArray())
      using (var tmpRsaForPinVerify = GetCryptographicKey(rsa).GetRSA(silentMode))
      {
  #pragma warning disable CA1859
        if (tmpRsaForPinVerify is RSACng cngKeyForPinVerification)
  #pragma warning restore CA1859
        {
          // in Windows 7 this provokes a interactive windows prompt 'asking' for pin input for
          // in providers 'Microsoft Base Smart Card Crypto Provider' or 'TORDEREL SmartCard Provider'
          cngKeyForPinVerification.Key.SetProperty(new CngProperty("SmartCardPin", bytesPin.Bytes, NCryptSilentFlag));
        }
        else
        {
          throw new InvalidOperationException($"{nameof(tmpRsaForPinVerify)} is not of expected type {nameof(RSACng)}: {tmpRsaForPinVerify.GetType()}");
        }
      }
    }

    /// <summary>
    /// Clears the card's cached PIN by submitting a PIN that must be rejected.
    /// </summary>
    public static void ResetTorderelSmartcardPin(this RSACng rsa)
    {
      ArgumentNullException.ThrowIfNull(rsa, nameof(rsa));

      // the case to reset the pin is always false interpretable, therefore we have to throw the SCARD_E_INVALID_PARAMETER explictly 
      try
      {
        rsa.VerifySmartcardPin(TorderelResetPinCachePin.SecureString, SilentMode.On);

        // If the reset PIN is accepted, the call is treated as an error with
        // SCARD_E_INVALID_PARAMETER.
        throw new CalvaNorCryptographicException(Define.SCARD_E_INVALID_PARAMETER);
      }
      catch (CryptographicException ex)
      {
        if (ex.SmartcardPinIsWrong())
        {
          // Waits out the provider's transaction timeout plus 50 ms; with the default of 1500 that
          // is 1550 ms.
          // A wrong-PIN error is the expected result of a reset. The sleep of transaction
          // timeout plus 50 ms lets the provider's transaction end before the next call.
          System.Threading.Thread.Sleep(rsa.Key.Provider.GetTransactionTimeoutMilliseconds() + 50);
        }
        else
        {
          throw;
        }
      }
    }
  }
}
