using System;
using System.Security;
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography
{
  /// <exclude />
  public static class RSAExtensions
  {
    /// <summary>
    /// Exports only the public part, so this works with keys whose private part cannot be exported.
    /// </summary>
    public static PublicRSAParameters ExportPublicRSAParameters(this RSA rsa)
    {
      // even if rsaPrivateParameters is a private key only those parts without the private exponent 'd' are accessible
      var paramters = rsa.ExportParameters(false);

      return new PublicRSAParameters
      {
        Modulus = paramters.Modulus,
        Exponent = paramters.Exponent
      };
    }

    /// <summary>
    /// Dispatches on the concrete type; RSA implementations other than CSP and CNG throw
    /// NotImplementedException.
    /// </summary>
    public static RSACryptographicKey GetCryptographicKey(this RSA rsa)
    {
      if (rsa is RSACryptoServiceProvider rsaCsp)
      {
        return rsaCsp.GetCryptographicKey();
      }
      else if (rsa is RSACng rsaCng)
      {
        return rsaCng.GetCryptographicKey();
      }
      else
      {
        throw new NotImplementedException();
      }
    }

    /// <summary>
    /// The CryptoAPI path checks the key password and the CNG path the smart-card PIN; other types
    /// throw.
    /// verify the the PIN for SCard or PIN Pad (STAR CONTROLLER) devices.
    /// PIN pad is a device connected to a desktop computer. It works like a SmartCard: it has a key built-in, but the PIN resides with the user.
    /// The private keys path has the signature and the key exchange key path.
    /// For SHA256without1Prikey: a single keyPair is used for signature and key exchange and the path is null.
    /// </summary>
    /// <param name="rsa">the instance to be verified for</param>
    /// <param name="silentMode">value to control invocation of prompt for missing PIN</param>
    /// <exception cref="CryptographicException">source of exceptions</exception>
    public static void VerifySmartcardPin(this RSA rsa, SilentMode silentMode)
    {
      if (rsa is RSACryptoServiceProvider rsaCsp)
      {
        rsaCsp.VerifyKeyPassword(silentMode);
      }
      else if (rsa is RSACng rsaCng)
      {
        rsaCng.VerifySmartcardPin(silentMode);
      }
      else
      {
        throw new NotImplementedException();
      }
    }

    public static void VerifySmartcardPin(this RSA rsa, SecureString pin, SilentMode silentMode)
    {
      if (rsa is RSACryptoServiceProvider rsaCsp)
      {
        rsaCsp.VerifyKeyPassword(pin, silentMode);
      }
      else if (rsa is RSACng rsaCng)
      {
        rsaCng.VerifySmartcardPin(pin, silentMode);
      }
      else
      {
        throw new NotImplementedException();
      }
    }

    /// <summary>
    /// Only CSP and CNG keys are supported; others throw NotImplementedException.
    /// </summary>
    public static void ResetTorderelSmartcardPin(this RSA rsa)
    {
      if (rsa is RSACryptoServiceProvider rsaCsp)
      {
        rsaCsp.ResetTorderelSmartcardPin();
      }
      else if (rsa is RSACng rsaCng)
      {
        rsaCng.ResetTorderelSmartcardPin();
      }
      else
      {
        throw new NotImplementedException();
      }
    }
  }
}
