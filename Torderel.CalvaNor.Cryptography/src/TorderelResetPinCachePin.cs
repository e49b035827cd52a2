using System.Security;
using System.Text;

namespace Torderel.CalvaNor.Cryptography
{
  /// <summary>
  /// A fixed PIN that is expected to be rejected; submitting it is used to clear the card's cached
  /// PIN.
  /// The magical pin_cache_reset_pin to flush the transient pin cache of the HSC card providers. 
  /// It is a common behaviour to save the PIN (resp. an authorization flag to be compared with the one in the card) for
  /// subsequent means of operations on the private keys in an session established for this. The purpose is to reduce 
  /// the frequency of required user PIN inputs for EID card applications. 
  /// </summary>
  internal class TorderelResetPinCachePin
  {
    // use of lower case is deliberate
    /// <summary>
    /// lower case string to be used magical to flush a cached PIN of a smart card provider
    /// </summary>
    private const string ResetPinCachePin = "torderel_magical_pin_cache_reset_pin";

    public static string String
    {
      get
      {
        return ResetPinCachePin;
      }
    }

    /// <summary>
    /// as unicode bytes for the magical pin_cache_reset_pin
    /// </summary>
    public static byte[] BytesUnicode
    {
      get
      {
        // CryptGetProvParam with PP_KEYEXCHANGE_PIN, PP_SIGNATURE_PIN
        return Encoding.Unicode.GetBytes(ResetPinCachePin);
      }
    }

    /// <summary>
    /// as ascii bytes for the magical pin_cache_reset_pin
    /// </summary>
    public static byte[] BytesAscii
    {
      get
      {
        // AcquireContext with windows crypto service providers (PIN_PROMPT)
        return Encoding.ASCII.GetBytes(ResetPinCachePin);
      }
    }

    public static SecureString SecureString
    {
      get
      {
        // A new instance is built on each read, so callers own and should dispose it.
        var secureString = new SecureString();
        foreach(var ch in ResetPinCachePin)
        {
          secureString.AppendChar(ch);
        }
        return secureString;
      }
    }
  }
}
