namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// This enumeration defines the key containers
/// </summary>
/// <remarks>
/// Security selection option for an operation.
/// 
/// In general the hardware token or a software certificate is under the security context of the current user.
/// For this the security context <see cref="CryptographicContext"/> is set to either <see cref="CryptographicContext.User"/>.
/// 
/// Actually in a hardware token use case it doesn't matter which setting is applied, because all information, such as a PIN,
/// is retrieve and handled by the hardware token. In this case the token on the background decides on its own whether it is running with the
/// user or the machine context.
/// Starting with Microsoft Windows 11 it is possible to use a non interactive authentication flow for software certificate,
/// which is not possible using the user context. Therefore the use can set the login directly. 
/// </remarks>
public enum CryptographicContext
{
    /// <summary>
    /// User profile context key container
    /// default could be key for user (not machine) login or smartcard
    /// </summary>
    User = 0,

    /// <summary>
    /// Local machine context key container
    /// key for machine (not user) login: no smartcard available
    /// </summary>
    Machine = 1
}
