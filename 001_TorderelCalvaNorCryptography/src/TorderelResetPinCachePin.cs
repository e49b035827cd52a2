using System.Security;
using System.Text;

namespace Torderel.CalvaNor.Cryptography
{
  /// <summary>
  /// A fixed PIN that is expected to be rejected; submitting it is used to clear the card's cached
  /// PIN.
  /// </summary>
  internal class TorderelResetPinCachePin
  {
    private const string ResetPinCachePin = "torderel_magical_pin_cache_reset_pin";

    public static string String
    {
      get
      {
        return ResetPinCachePin;
      }
    }

    public static byte[] BytesUnicode
    {
      get
      {
        return Encoding.Unicode.GetBytes(ResetPinCachePin);
      }
    }

    public static byte[] BytesAscii
    {
      get
      {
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
