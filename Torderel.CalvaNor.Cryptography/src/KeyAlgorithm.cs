using System;

namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// Different kinds of key algorithms. Currently only RSA is supported in TorderelCalvanorCryptography
/// </summary>
public enum KeyAlgorithm
{
    /// <summary>
    /// unknown algorithm
    /// used to encapsulate all algorithms different from the known key algorithms in this enumeration
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// RSA algorithm
    /// Forms the foundation for data encryption and digital signatures
    /// </summary>
    Rsa = 1,

    /// <summary>
    /// RSA algorithm [obsolete]
    /// </summary>
    [Obsolete("Use KeyAlgorithm.Rsa instead")]
    RSA = 1,

    /// <summary>
    /// DSA algorithm
    /// </summary>
    Dsa = 2,

    /// <summary>
    /// Elliptic curve cryptography using the Digital Signature Standard.
    /// </summary>
    EcDsa = 3,

    /// <summary>
    /// Cryptography using key pairs derived from elliptic curves.
    /// </summary>
    EcDiffieHellman = 4
}
