/*
 * Copies each char into a new SecureString. If appending fails, the partial SecureString is
 * disposed and the exception rethrown. On success the caller owns the result and must dispose it.
 */
using System.Security;

namespace Torderel.CalvaNor.Foundation.Extensions;

public static class CharArrayExtensions
{ 
    public static SecureString ToSecureString(this char[] chars)
    {
        var secureString = new SecureString();
        try
        {
            foreach (var c in chars)
            {
                secureString.AppendChar(c);
            }
        }
        catch (Exception)
        {
            secureString.Dispose();
            throw;
        }

        return secureString;
    }
}
