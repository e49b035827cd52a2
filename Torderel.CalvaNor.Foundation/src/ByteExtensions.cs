/*
 * Maps each 4-bit half of a byte to one hexadecimal digit by indexing a 16-character table, in
 * upper or lower case.
 */
namespace Torderel.CalvaNor.Foundation;

public static class ByteExtensions
{
    private static readonly char[] HexabetUpperCase = "0123456789ABCDEF".ToCharArray();
    private static readonly char[] HexabetLowerCase = "0123456789abcdef".ToCharArray();

    public static char GetHexCharacterUpperCaseHigh(this byte b)
    {
        // Example: 0xA7 & 0xF0 gives 0xA0, and shifting right by 4 gives index 10, so 'A'. The
        // matching Low method masks to 7 and gives '7'.
        return HexabetUpperCase[(b & 0xF0) >> 4];
    }

    public static char GetHexCharacterUpperCaseLow(this byte b)
    {
        return HexabetUpperCase[b & 0x0F];
    }

    public static char GetHexCharacterLowerCaseHigh(this byte b)
    {
        return HexabetLowerCase[(b & 0xF0) >> 4];
    }

    public static char GetHexCharacterLowerCaseLow(this byte b)
    {
        return HexabetLowerCase[b & 0x0F];
    }
}
