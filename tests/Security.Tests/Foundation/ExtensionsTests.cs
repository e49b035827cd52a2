/*
 * Checks the SecureString helpers that move secrets into plain buffers and back, compare them and
 * append them. It also checks TracelessArray, which wraps an array and zeroes it on dispose.
 */
using System.Security;
using System.Text;
using Torderel.CalvaNor.Foundation;
using Torderel.CalvaNor.Foundation.Extensions;

namespace Security.Tests.Foundation;

public class ExtensionsTests
{
    private static SecureString Secure(string text)
    {
        var result = new SecureString();
        foreach (var c in text)
        {
            result.AppendChar(c);
        }
        return result;
    }

    [Fact]
    public void SecureString_RoundTripsThroughBytesInTheGivenEncoding()
    {
        // The non-ASCII letters take two UTF-8 bytes each, so the byte count differs from the
        // character count.
        using var pin = Secure("12äß");

        using var utf8 = pin.ToUnprotectedBytes(Encoding.UTF8);
        Assert.Equal(Encoding.UTF8.GetBytes("12äß"), utf8.Values);

        using var back = utf8.Values.ToSecureString(Encoding.UTF8);
        Assert.True(back.IsEqualTo(pin));
        using var chars = back.ToUnprotectedCharacters();
        Assert.Equal("12äß", new string(chars.Values));
        // An empty secret gives an empty buffer, not an error.
        Assert.Empty(new SecureString().ToUnprotectedBytes(Encoding.UTF8).Values);
    }

    [Fact]
    public void SecureString_ComparesContentAndWhiteSpace()
    {
        // Two nulls count as equal; null against a value does not.
        Assert.True(((SecureString?)null)!.IsEqualTo(null!));
        Assert.False(Secure("1234").IsEqualTo(Secure("1235")));
        // A difference in length alone makes them unequal.
        Assert.False(Secure("1234").IsEqualTo(Secure("123")));
        Assert.False(Secure("1234").IsEqualTo(null!));
        Assert.True(Secure(" \t").IsNullOrWhiteSpace());
        // An empty secret counts as whitespace.
        Assert.True(new SecureString().IsNullOrWhiteSpace());
        Assert.False(Secure(" x").IsNullOrWhiteSpace());
    }

    [Fact]
    public void SecureString_AppendsItsOwnCharactersOnce()
    {
        using var pin = Secure("12");

        // Appending the string to itself gives its characters exactly twice.
        using var chars = pin.Append(pin).ToUnprotectedCharacters();

        Assert.Equal("1212", new string(chars.Values));
    }

    [Fact]
    public void TracelessArray_WipesOnDisposeAndCopiesCapped()
    {
        var values = new byte[] { 1, 2, 3 };
        var array = new TracelessArray<byte>(values);
        using (var target = new TracelessArray<byte>(2))
        {
            // The target holds two elements, so only the first two are copied.
            target.CopyFrom(array);
            Assert.Equal(new byte[] { 1, 2 }, target.Values);
        }
        array.Dispose();
        // Dispose zeroes the very array passed to the constructor, so the wrapper holds no copy of
        // it.
        Assert.Equal(new byte[] { 0, 0, 0 }, values);
        // A second Dispose must not throw.
        array.Dispose();
    }
}
