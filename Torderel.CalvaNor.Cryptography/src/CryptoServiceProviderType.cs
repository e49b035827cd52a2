namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// This enumeration reveals all registered CSPs on a system. 
/// </summary>
/// <remarks>
/// Note that this enumeration is the decimal representation of the corresponding hexadecimal
/// values used by the Crypto API.
/// </remarks>
public enum CryptoServiceProviderType : uint
{
    /// <summary>
    /// PROV_RSA_FULL
    /// This CSP supports encryption and decryption using the RSA public-key algorithm, digital signatures,
    /// hashing, key generation, and a secure source of random values.
    /// </summary>
    RsaFull = 0x00000001,
    /// <summary>
    /// PROV_RSA_SIG
    /// This CSP supports only signature operations using the RSA public-key algorithm.
    /// Applications that need maximum compatibility should use PROV_RSA_FULL instead.
    /// </summary>
    RsaSig = 0x00000002,
    /// <summary>
    /// PROV_DSS
    /// This CSP supports only signature operations using the DSA nonrepudiable public-key algorithm.
    /// Applications that need maximum compatibility should use PROV_DSS_DH instead.
    /// </summary>
    Dss = 0x00000003,
    /// <summary>
    /// PROV_FORTEZZA
    /// This CSP supports Fortezza hardware devices, including encryption using Skipjack the Message Exchange Standard algorithm, digital signatures using the Key Exchange Algorithm, hashing, key exchange, and a secure source of random values.
    /// </summary>
    Fortezza = 0x00000004,
    /// <summary>
    /// PROV_MS_EXCHANGE
    /// This CSP supports Microsoft Exchange encryption algorithms, digital signatures, and hashing.
    /// </summary>
    MsExchange = 0x00000005,
    /// <summary>
    /// PROV_KSSL
    /// This CSP supports SSL3 and TLS1 protocols.
    /// </summary>
    Ssl = 0x00000006,
    /// <summary>
    /// PROV_RSA_SCHANNEL
    /// This CSP supports Schannel-type protocols.
    /// </summary>
    RsaSchannel = 0x0000000C,
    /// <summary>
    /// PROV_DSS_DH
    /// This CSP supports digital signatures, encryption, and key exchange using the DSA nonrepudiable public-key algorithm.
    /// This CSP supports SChannel crypto operations and provides a full-strength key exchange and algorithm.
    /// </summary>
    DssDh = 0x0000000D,
    /// <summary>
    /// PROV_EC_ECDSA_SIG
    /// This CSP supports only signature operations using the Elliptic Curve DSA nonrepudiable public-key algorithm.
    /// Applications that need maximum compatibility should use PROV_EC_ECDSA_FULL instead.
    /// </summary>
    EcDsaSig = 0x0000000E,
    /// <summary>
    /// PROV_EC_ECNRA_SIG
    /// This CSP supports only signature operations using the Elliptic Curve DSA non-repudiable public-key algorithm.
    /// Applications that need maximum compatibility should use PROV_EC_ECNRA_FULL instead.
    /// </summary>
    EcNraSig = 0x0000000F,
    /// <summary>
    /// PROV_EC_ECDSA_FULL
    /// This CSP supports encryption, digital signatures, hashing, key generation, and key exchange using the elliptic curve DSA nonrepudiable public-key algorithm.
    /// </summary>
    EcDsaFull = 0x00000010,
    /// <summary>
    /// PROV_EC_ECNRA_FULL
    /// This CSP supports encryption, digital signatures, hashing, key generation, and key exchange using the elliptic curve DSA nonrepudiable public-key algorithm.
    /// </summary>
    EcNraFull = 0x00000011,
    /// <summary>
    /// PROV_DH_SCHANNEL
    /// This CSP supports Schannel-type key exchange protocols.
    /// </summary>
    DhSchannel = 0x00000012,
    /// <summary>
    /// PROV_SPYRUS_LYNKS
    /// This CSP supports Spyrus LYNKS encryption using Skipjack on a LYNKS device.
    /// </summary>
    SpyrusLynks = 0x00000014,
    /// <summary>
    /// PROV_RNG
    /// This CSP supports random number generation.
    /// </summary>
    Rng = 0x00000015,
    /// <summary>
    /// PROV_INTEL_SEC
    /// This CSP supports hashing using SHA, encryption using DES, key-pair generation, and key exchange using RSA-512. RSA-512 is useful because all Internet software-export regulations in the United States have relaxed export restrictions to allow export of software that can export using the RSA public-key algorithm with keys no larger than 512 bits. To share this software worldwide, RSA-512 is updated monthly by Microsoft.
    /// </summary>
    IntelSec = 0x00000016,
    /// <summary>
    /// PROV_REPLACE_OWF
    /// This type of provider is no longer used.
    /// </summary>
    ReplaceOwf = 0x00000017,
    /// <summary>
    /// PROV_RSA_AES
    /// This CSP supports encryption using the AES algorithm, digital signatures, hashing, key generation, and random number generation.
    /// </summary>
    RsaAes = 0x00000018
}
