#nullable enable

using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// Maps CNG algorithm identifiers onto the library's own KeyAlgorithm; only RSA is recognised.
/// </summary>
internal static class CngAlgorithmExtensions
{
    public static KeyAlgorithm ToKeyAlgorithm(this CngAlgorithm cngAlgorithm)
    {
        if (cngAlgorithm == CngAlgorithm.Rsa)
        {
            return KeyAlgorithm.RSA;
        }
        // Every other algorithm, including ECDSA and DSA, becomes Unknown, so Create builds a
        // plain CryptographicKey for it.
        return KeyAlgorithm.Unknown;
    }
}
