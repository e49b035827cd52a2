using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography
{
  /// <exclude />
  /// <summary>
  /// Exception regarding cryptographic operations.
  /// </summary>
  [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
  internal class CalvaNorCryptographicException : CryptographicException
  {
    public CalvaNorCryptographicException()
    {
    }

    public CalvaNorCryptographicException(string message) : base(message)
    {
    }

    [SecuritySafeCritical]
    public CalvaNorCryptographicException(int hr) : base(hr)
    {
    }

    [SecuritySafeCritical]
    public CalvaNorCryptographicException(uint hr) : base((int) hr)
    {
    }

    /// <summary>
    /// Values with the high bit set keep their bits as a negative
    /// HResult.
    /// </summary>
    [SecuritySafeCritical]
    public CalvaNorCryptographicException(Torderel.CalvaNor.Cryptography.Native.Define hr) : base((int) hr)
    {
    }

    public CalvaNorCryptographicException(string format, string insert) : base(format, insert)
    {
    }

    public CalvaNorCryptographicException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>
    /// Trimmed because system error texts usually end in a line break.
    /// </summary>
    /// <remarks>
    /// 
    /// client example:
    /// 
    /// CryptographicException(SCARD_E_NO_SERVICE / SCARD_E_SERVICE_STOPPED service not running stopped)
    /// message {"Der Systemdienst \"Smartcard\" wird nicht ausgef\u00fchrt.  : 80100010"} System.Exception {System.Security.Cryptography.CryptographicException}
    /// </remarks>
    public override string Message
    {
      get
      {
        // Provider messages can end with trailing whitespace or a line break, which is
        // removed here.
        return  base.Message.Trim();
      }
    }
  }
}
