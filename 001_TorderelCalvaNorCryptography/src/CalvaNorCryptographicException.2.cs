using System;
using System.Security.Cryptography;
using System.Security;

namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    /// Exception regarding cryptographic operations.
    /// </summary>
    class CalvaNorCryptographicException : CryptographicException
    {
        public CalvaNorCryptographicException()
        { }

        public CalvaNorCryptographicException(string message) : base(message)
        { }

        [SecuritySafeCritical]
        public CalvaNorCryptographicException(int hr) : base(hr)
        { }

        [SecuritySafeCritical]
        public CalvaNorCryptographicException(uint hr) : base((int)hr)
        { }

        [SecuritySafeCritical]
        public CalvaNorCryptographicException(Native.Define hr) : base((int)hr)
        { }


        public CalvaNorCryptographicException(string format, string insert) : base(format, insert)
        { }

        public CalvaNorCryptographicException(string message, System.Exception inner) : base(message, inner)
        { }

        /// <summary>
        /// trim Message result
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
                return (base.Message).Trim();
            }
        }

    }
}
