/*
 * Extension helpers on byte arrays that encode bytes as hex or Base64, decode them into a string
 * or a SecureString, hash them with SHA-2, and protect or unprotect them through Windows DPAPI
 * (ProtectedData). Wherever plaintext passes through an intermediate buffer, or comes back from
 * unprotecting, it is held in a TracelessArray. Disposing that array clears its contents with
 * Array.Clear, so the caller controls when those bytes or chars are wiped. Every hash method
 * creates and disposes its own algorithm instance, so calls share no state.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Torderel.CalvaNor.Foundation.Extensions;

namespace Torderel.CalvaNor.Foundation.Extensions;

public static class ByteArrayExtensions
{
    public static string ToHexStringLowerCase(this byte[] bytes)
    {
        // A null array is rejected here, while an empty array produces an empty string.
        if (bytes == null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }
        var stringBuilder = new StringBuilder();
        foreach (var b in bytes)
        {
            stringBuilder.AppendHexLowerCase(b);
        }
        return stringBuilder.ToString();
    }
    
    public static string ToHexStringUpperCase(this byte[] bytes)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }
        var stringBuilder = new StringBuilder();
        foreach (var b in bytes)
        {
            stringBuilder.AppendHexUpperCase(b);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Convert.ToBase64String throws on a null array. With InsertLineBreaks, the output is broken
    /// into lines of 76 characters.
    /// </summary>
    public static string ToBase64String(this byte[] bytes, Base64FormattingOptions options)
    {
        return Convert.ToBase64String(bytes, options);
    }
    
    /// <summary>
    /// Encodings with different Byte Order Marks (BOM), which you want to avoid in your byte arrays, are
    /// Encoding.UTF8, Encoding.ASCII, Encoding.Unicode  
    /// </summary>
    public static string ToString(this byte[] bytes, Encoding encodingOfBytes)
    {
        return encodingOfBytes.GetString(bytes);
    }

    /// <param name="encodingOfBytes">in case of doubt for data without any Byte Order Mark (BOM) use Encoding.UTF8</param>
    public static SecureString ToSecureString(this byte[] bytes, Encoding encodingOfBytes)
    {
        var secureString = new SecureString();
        try
        {
            // GetMaxCharCount is an upper bound that can be larger than the real decoded length.
            // The loop below therefore stops at charCount from GetChars rather than at
            // chars.Length. The using disposes the buffer, clearing the decoded chars, on both
            // success and failure.
            using var chars = new TracelessArray<char>(encodingOfBytes.GetMaxCharCount(bytes.Length));
            var charCount = encodingOfBytes.GetChars(bytes, 0, bytes.Length, chars.Values, 0);
            for (var i = 0; i < charCount; ++i)
            {
                secureString.AppendChar(chars[i]);
            }
        }
        catch (Exception)
        {
            // A failed decode or append disposes the partly filled SecureString before rethrowing,
            // so it is not left undisposed.
            secureString.Dispose();
            throw;
        }

        // On success the caller owns the returned SecureString and has to dispose it.
        return secureString;
    }

    /// <summary>
    /// SHA-256, SHA-384 and SHA-512 produce 32, 48 and 64 bytes. The offset/count overloads hash
    /// only that slice, and ComputeHash throws if the slice falls outside the array.
    /// </summary>
    public static byte[] ComputeSha256Hash(this byte[] bytes)
    {
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(bytes);
    }
    
    public static byte[] ComputeSha256Hash(this byte[] bytes, int offset, int count)
    {
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(bytes, offset, count);
    }
    
    public static byte[] ComputeSha384Hash(this byte[] bytes)
    {
        using var sha384 = SHA384.Create();
        return sha384.ComputeHash(bytes);
    }
    
    public static byte[] ComputeSha384Hash(this byte[] bytes, int offset, int count)
    {
        using var sha384 = SHA384.Create();
        return sha384.ComputeHash(bytes, offset, count);
    }
    
    public static byte[] ComputeSha512Hash(this byte[] bytes)
    {
        using var sha512 = SHA512.Create();
        return sha512.ComputeHash(bytes);
    }
    
    public static byte[] ComputeSha512Hash(this byte[] bytes, int offset, int count)
    {
        using var sha512 = SHA512.Create();
        return sha512.ComputeHash(bytes, offset, count);
    }

    public static byte[] ToProtectedBytes(this byte[] bytes, DataProtectionScope dataProtectionScope)
    {
        // Null entropy means no extra entropy. Only data protected this way can be unprotected by
        // the overloads without entropy, and only within the same DataProtectionScope (current
        // user or local machine).
        return ProtectedData.Protect(bytes, null, dataProtectionScope);
    }

    public static byte[] ToProtectedBytes(this byte[] bytes, DataProtectionScope dataProtectionScope, byte[] entropy)
    {
        // The same entropy bytes must be passed to ToUnprotectedBytes, or unprotecting fails with
        // a CryptographicException.
        return ProtectedData.Protect(bytes, entropy, dataProtectionScope);
    }

    public static TracelessArray<byte> ToUnprotectedBytes(this byte[] bytes, DataProtectionScope dataProtectionScope)
    {
        // The decrypted bytes are wrapped in a TracelessArray, so disposing the result wipes the
        // plaintext. The caller owns it and should dispose it.
        return new TracelessArray<byte>(ProtectedData.Unprotect(bytes, null, dataProtectionScope));
    }

    public static TracelessArray<byte> ToUnprotectedBytes(this byte[] bytes, DataProtectionScope dataProtectionScope, byte[] entropy)
    {
        return new TracelessArray<byte>(ProtectedData.Unprotect(bytes, entropy, dataProtectionScope));
    }
}
