/*
 * Signs and verifies with the RSA private key that an X509SilentSecurityKey exposes, using PKCS#1
 * v1.5 padding. The SHA-2 hash is resolved once, in the constructor, from the algorithm name. Sign
 * and Verify then fetch the key anew through GetRsa on each call. IsAlgorithmSupported reads the
 * same table as the constructor, so checking it first avoids the constructor's
 * NotSupportedException.
 */
using System;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace Torderel.CalvaNor.IdentityModel.Tokens;

/// <summary>
/// Signs and verifies with the private key of an X509SilentSecurityKey (RSA, PKCS#1 padding, the
/// SHA-2 hash the algorithm names).
/// </summary>
internal class X509SilentSecurityKeySignatureProvider : SignatureProvider
{
    private readonly X509SilentSecurityKey _key;
    private readonly HashAlgorithmName _hashAlgorithm;

    public X509SilentSecurityKeySignatureProvider(X509SilentSecurityKey key, string algorithm)
        : base(key, algorithm)
    {
        _key = key;
        // An unknown algorithm fails here, at construction, and not later during signing. For
        // example, RS256 resolves to SHA256, while ES256 throws.
        _hashAlgorithm = GetHashAlgorithm(algorithm) ?? throw new NotSupportedException($"{nameof(X509SilentSecurityKeySignatureProvider)}: algorithm <{algorithm}> is not supported.");
    }

    public static bool IsAlgorithmSupported(string algorithm)
    {
        return GetHashAlgorithm(algorithm) != null;
    }

    public override byte[] Sign(byte[] input)
    {
        return GetRsa().SignData(input, _hashAlgorithm, RSASignaturePadding.Pkcs1);
    }

    public override bool Verify(byte[] input, byte[] signature)
    {
        return GetRsa().VerifyData(input, signature, _hashAlgorithm, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Nothing to release: the private key belongs to the key.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
    }

    private RSA GetRsa()
    {
        // Throws when the certificate has no private key or its key is not RSA, so Sign and Verify
        // fail only when they are actually called.
        return _key.PrivateKey as RSA ?? throw new InvalidOperationException($"{nameof(X509SilentSecurityKeySignatureProvider)}: the certificate has no RSA private key.");
    }

    private static HashAlgorithmName? GetHashAlgorithm(string algorithm)
    {
        // Both the short JWS names and the XML-DSig URI names map to the same hash.
        return algorithm switch
        {
            SecurityAlgorithms.RsaSha256 or SecurityAlgorithms.RsaSha256Signature => HashAlgorithmName.SHA256,
            SecurityAlgorithms.RsaSha384 or SecurityAlgorithms.RsaSha384Signature => HashAlgorithmName.SHA384,
            SecurityAlgorithms.RsaSha512 or SecurityAlgorithms.RsaSha512Signature => HashAlgorithmName.SHA512,
            _ => null
        };
    }
}
