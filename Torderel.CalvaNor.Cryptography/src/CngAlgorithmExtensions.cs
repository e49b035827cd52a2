/*
 * Maps a CNG algorithm to the library's KeyAlgorithm value by comparing it with known CNG
 * algorithm identifiers, one family at a time.
 */
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography;

#pragma warning disable CS1591
internal static class CngAlgorithmExtensions
{
  #region Member

  /// <summary>
  /// CngAlgorithm has no built-in DSA member, so one is built from its name; the == checks compare
  /// algorithm names, not instances.
  /// </summary>
  private static readonly CngAlgorithm Dsa = new CngAlgorithm("DSA");

  #endregion

  #region Methods

  public static KeyAlgorithm ToKeyAlgorithm(this CngAlgorithm cngAlgorithm)
  {
    if (cngAlgorithm == CngAlgorithm.Rsa)
    {
      return KeyAlgorithm.Rsa;
    }

    if (cngAlgorithm == CngAlgorithmExtensions.Dsa)
    {
      return KeyAlgorithm.Dsa;
    }

    // The generic and curve-specific names collapse into one value, so ECDSA_P384 yields EcDsa and
    // the curve is not kept.
    if (cngAlgorithm == CngAlgorithm.ECDsa ||
        cngAlgorithm == CngAlgorithm.ECDsaP256 ||
        cngAlgorithm == CngAlgorithm.ECDsaP384 ||
        cngAlgorithm == CngAlgorithm.ECDsaP521)
    {
      return KeyAlgorithm.EcDsa;
    }

    if (cngAlgorithm == CngAlgorithm.ECDiffieHellman ||
        cngAlgorithm == CngAlgorithm.ECDiffieHellmanP256 ||
        cngAlgorithm == CngAlgorithm.ECDiffieHellmanP384 ||
        cngAlgorithm == CngAlgorithm.ECDiffieHellmanP521)
    {
      return KeyAlgorithm.EcDiffieHellman;
    }

    // Every other algorithm becomes Unknown, so Create builds a plain CryptographicKey for it.
    return KeyAlgorithm.Unknown;
  }

  #endregion
}
