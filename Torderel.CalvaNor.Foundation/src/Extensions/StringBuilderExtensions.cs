/*
 * Appends a byte as two hex characters, high half first, in lower or upper case, returning the
 * builder for chaining.
 */
using System.Text;

namespace Torderel.CalvaNor.Foundation.Extensions;

public static class StringBuilderExtensions
{
    public static StringBuilder AppendHexLowerCase(this StringBuilder sb, byte b)
    {
        return sb.Append(b.GetHexCharacterLowerCaseHigh()).Append(b.GetHexCharacterLowerCaseLow());
    }

    public static StringBuilder AppendHexUpperCase(this StringBuilder sb, byte b)
    {
        return sb.Append(b.GetHexCharacterUpperCaseHigh()).Append(b.GetHexCharacterUpperCaseLow());
    }
}
