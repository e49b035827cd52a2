/*
 * Extension methods that read a SecureString's characters out of protected memory only briefly, to
 * test, compare, encode or copy them. Reads go through an unmanaged UTF-16 copy from
 * Marshal.SecureStringToGlobalAllocUnicode, which a finally block wipes and frees, or through a
 * TracelessArray that the caller or a using statement disposes. ToUnprotectedBytes builds on
 * ToUnprotectedCharacters, the protection overloads build on ToUnprotectedBytes, and Assign builds
 * on Append.
 */
using Torderel.CalvaNor.Foundation.DataStructures;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Torderel.CalvaNor.Foundation.Extensions;

public static class SecureStringExtensions
{
    public static bool IsNullOrEmpty(this SecureString secureString)
    {
        if (secureString is null || secureString.Length == 0)
        {
            return true;
        }
        return false;
    }

    public static bool IsNullOrWhiteSpace(this SecureString secureString)
    {
        // A null or empty string counts as whitespace; otherwise the characters are decrypted into
        // a disposable array, and the first non-whitespace character ends the scan with false.
        if (secureString.IsNullOrEmpty())
        {
            return true;
        }
        using var characters = secureString.ToUnprotectedCharacters();
        foreach (var c in characters)
        {
            if (!Char.IsWhiteSpace(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Compares two secure strings on a binary basis.
    /// </summary>
    public static bool IsEqualTo(this SecureString secureString, SecureString otherSecureString)
    {
        // This also covers both arguments being null, which counts as equal.
        if (ReferenceEquals(secureString, otherSecureString))
        {
            return true;
        }
        if (secureString is null || otherSecureString is null)
        {
            return false;
        }
        // Unequal lengths decide the result without decrypting either string.
        if (secureString.Length != otherSecureString.Length)
        {
            return false;
        }
        var bytePtr = IntPtr.Zero;
        var otherBytePtr = IntPtr.Zero;
        try
        {
            bytePtr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            otherBytePtr = Marshal.SecureStringToGlobalAllocUnicode(otherSecureString);
            // Each UTF-16 character takes two bytes, so strings of length 3 are compared over
            // bytes 0 to 5, stopping at the first byte that differs.
            for(int i = 0, iEnd = secureString.Length * 2; i < iEnd; ++i)
            {
                if (Marshal.ReadByte(bytePtr, i) != Marshal.ReadByte(otherBytePtr, i))
                {
                    return false;
                }
            }
        }
        finally
        {
            if (bytePtr != IntPtr.Zero)
            {
                Marshal.ZeroFreeGlobalAllocUnicode(bytePtr);
            }
            if (otherBytePtr != IntPtr.Zero)
            {
                Marshal.ZeroFreeGlobalAllocUnicode(otherBytePtr);
            }
        }
        return true;
    }

    public static byte[] ToProtectedBytes(this SecureString secureString, DataProtectionScope dataProtectionScope, Encoding encoding)
    {
        // Encodes the characters, hands the bytes to the byte-array protection overload with the
        // given scope, and disposes the plaintext bytes on return.
        using var bytes = secureString.ToUnprotectedBytes(encoding);
        return bytes.Values.ToProtectedBytes(dataProtectionScope);
    }

    public static byte[] ToProtectedBytes(this SecureString secureString, DataProtectionScope dataProtectionScope, Encoding encoding, byte[] entropy)
    {
        using var bytes = secureString.ToUnprotectedBytes(encoding);
        return bytes.Values.ToProtectedBytes(dataProtectionScope, entropy);
    }

    public static TracelessArray<char> ToUnprotectedCharacters(this SecureString secureString)
    {
        // The caller owns the returned array and must dispose it; if decryption or copying throws,
        // the catch disposes it first and rethrows.
        var result = new TracelessArray<char>(secureString.Length);
        try
        {
            // An empty string is returned without making any unmanaged copy.
            if (result.Length == 0)
            {
                return result;
            }
            var bytePtr = IntPtr.Zero;
            try
            {
                bytePtr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                result.CopyCharactersFrom(bytePtr, secureString.Length);
            }
            finally
            {
                if (bytePtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(bytePtr);
                }
            }
        }
        catch
        {
            result.Dispose();
            throw;
        }
        return result;
    }

    public static TracelessArray<byte> ToUnprotectedBytes(this SecureString secureString, Encoding encoding)
    {
        if (secureString.Length == 0)
        {
            return new TracelessArray<byte>(0);
        }
        using var characters = secureString.ToUnprotectedCharacters();
        // The buffer is sized for the worst case, for example 12 bytes for 3 characters in UTF-8,
        // and the actual count sets the size of the returned array, such as 3 bytes for "abc".
        using var bytes = new TracelessArray<byte>(encoding.GetMaxByteCount(characters.Length));
        var actualLength = encoding.GetBytes(characters.Values, 0, characters.Length, bytes.Values, 0);
        // The oversized buffer is disposed on return, so only the exact-length copy outlives the
        // method, and a failed copy disposes it before rethrowing.
        var result = new TracelessArray<byte>(actualLength);
        try
        {
            result.CopyFrom(bytes, actualLength);
        }
        catch
        {
            result.Dispose();
            throw;
        }
        return result;
    }

    public static SecureString Append(this SecureString secureString, SecureString otherSecureString)
    {
        if (otherSecureString is null)
        {
            throw new ArgumentNullException(nameof(otherSecureString));
        }
        // The target is extended in place and returned for chaining; only the source is decrypted,
        // one UTF-16 unit at a time through a one-element scratch array.
        var otherDangerStringPointer = IntPtr.Zero;
        try
        {
            otherDangerStringPointer = Marshal.SecureStringToGlobalAllocUnicode(otherSecureString);
            using var currentChar = new TracelessArray<char>(1);
            // The end is taken once, since appending a string to itself makes its length grow.
            var endPos = IntPtr.Add(otherDangerStringPointer, otherSecureString.Length * 2);
            // Append characters from one to another once at a time. This way we can keep sensitive data in memory as short as possible.
            for (var currentPos = otherDangerStringPointer; currentPos != endPos; currentPos = IntPtr.Add(currentPos, 2))
            {
                Marshal.Copy(currentPos, currentChar.Values, 0, 1);
                secureString.AppendChar(currentChar.Values[0]);
            }
        }
        finally
        {
            if (otherDangerStringPointer != IntPtr.Zero)
            {
                Marshal.ZeroFreeGlobalAllocUnicode(otherDangerStringPointer);
            }
        }
        return secureString;
    }

    public static SecureString Assign(this SecureString secureString, SecureString otherSecureString)
    {
        // Checking before Clear keeps the target intact when the argument is null.
        if (otherSecureString is null)
        {
            throw new ArgumentNullException(nameof(otherSecureString));
        }
        secureString.Clear();
        secureString.Append(otherSecureString);

        return secureString;
    }
}
