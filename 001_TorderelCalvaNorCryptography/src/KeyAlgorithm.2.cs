namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// The supported key algorithms
/// </summary>
public enum KeyAlgorithm {
    /// <summary>
    /// used to encapsulate all algorithms different from the known key algorithms in this enumeration
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Forms the foundation for data encryption and digital signatures
    /// </summary>
    RSA = 1,
}
