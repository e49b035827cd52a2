/*
 * Copies a string character by character into a new SecureString the caller must dispose, or
 * encodes it to bytes with the given encoding.
 */
using System.Security;
using System.Text;

namespace Torderel.CalvaNor.Foundation.Extensions;

public static class StringExtensions
{
    public static SecureString ToSecureString(this string str)
    {
        var result = new SecureString();
        foreach (var c in str)
        {
            result.AppendChar(c);
        }
        return result;
    }

    public static byte[] ToBytes(this string str, Encoding encoding)
    {
        return encoding.GetBytes(str);
    }
}
