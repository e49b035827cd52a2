namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// This enumeration defines the key containers
/// </summary>
public enum CryptographicContext
{
    /// <summary>
    /// User profile context key container
    /// </summary>
    User = 0,

    /// <summary>
    /// Local machine context key container
    /// </summary>
    Machine = 1
}
