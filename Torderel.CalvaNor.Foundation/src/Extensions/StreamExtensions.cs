/*
 * Hashes a stream with SHA-256, SHA-384 or SHA-512. Reading starts at the stream's current
 * position and runs to its end, and each call uses a fresh algorithm instance that is disposed
 * afterwards.
 */
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Foundation.Extensions;

public static class StreamExtensions
{
    public static byte[] ComputeSha256Hash(this Stream stream)
    {
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(stream);
    }
    
    public static byte[] ComputeSha384Hash(this Stream stream)
    {
        using var sha384 = SHA384.Create();
        return sha384.ComputeHash(stream);
    }
    
    public static byte[] ComputeSha512Hash(this Stream stream)
    {
        using var sha512 = SHA512.Create();
        return sha512.ComputeHash(stream);
    }
}
