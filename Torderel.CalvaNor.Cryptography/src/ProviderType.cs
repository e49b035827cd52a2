using System;

namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// This enumeration reveals all registered CSPs on a system. 
/// </summary>
/// <remarks>
/// Note that this enumeration is the decimal representation of the corresponding hexadecimal
/// values used by the Crypto API.
/// The provider
/// type needs to be determined based on the certificate the provider was
/// created. For this the extension "1.3.6.1.4.1.311.10.1" of the
/// <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2"/> object must be addressed in order to
/// retrieve the value that maps to one of the provider type flags.
/// This object id is also called "CERT_KEY_PROV_INFO_PROP_ID" and the
/// operation on retrieving the encoded cert provider information
/// is "CERT_STORE_PROV_MSG".
/// These values are compared with stored provider type codes, so they must not be renumbered.
/// They are not contiguous: 7 to 11 and 19 have no member, so a cast can produce an
/// unnamed value. Cng = 0 is not a CryptoAPI code.
/// </remarks>
public enum ProviderType : uint
{
    /// <summary>
    /// NCryptApi cryptographic service
    /// custom informal flag to indicate a CNG (Cryptography Next Generation)
    /// </summary>
    Cng = 0,

    /// <summary>
    /// NCryptApi cryptographic service
    /// 
    /// Deprecated: Use ProviderType.Cng (obviously, should be .NET naming conventions)
    /// </summary>
    [Obsolete("Use ProviderType.Cng instead")]
    CNG = 0,

    /// <summary>
    /// This CSP supports encryption and decryption using the RSA public-key algorithm, digital signatures,
    /// hashing, key generation, and a secure source of random values.
    /// </summary>
    CspRsaFull = 1,

    /// <summary>
    /// This CSP supports only signature operations using the RSA public-key algorithm.
    /// Applications that need maximum compatibility should use PROV_RSA_FULL instead.
    /// </summary>
    CspRsaSig = 2,

    /// <summary>
    /// This CSP supports only signature operations using the DSA nonrepudiable public-key algorithm.
    /// Applications that need maximum compatibility should use PROV_DSS_DH instead.
    /// </summary>
    CspDss = 3,

    /// <summary>
    /// This CSP supports Fortezza hardware devices, including encryption using Skipjack the Message
    /// Exchange Standard algorithm, digital signatures using the Key Exchange Algorithm, hashing,
    /// key exchange, and a secure source of random values.
    /// </summary>
    CspFortezza = 4,

    /// <summary>
    /// This CSP supports Microsoft Exchange encryption algorithms, digital signatures, and hashing.
    /// </summary>
    CspMsExchange = 5,

    /// <summary>
    /// This CSP supports SSL3 and TLS1 protocols.
    /// </summary>
    CspSsl = 6,

    /// <summary>
    /// This CSP supports Schannel-type protocols.
    /// </summary>
    CspRsaSchannel = 12,

    /// <summary>
    /// This CSP supports digital signatures, encryption, and key exchange using the DSA nonrepudiable public-key algorithm.
    /// This CSP supports SChannel crypto operations and provides a full-strength key exchange and algorithm.
    /// </summary>
    CspDssDh = 13,

    /// <summary>
    /// This CSP supports only signature operations using the Elliptic Curve DSA nonrepudiable public-key algorithm.
    /// Applications that need maximum compatibility should use PROV_EC_ECDSA_FULL instead.
    /// </summary>
    CspEcDsaSig = 14,

    /// <summary>
    /// This CSP supports only signature operations using the Elliptic Curve DSA non-repudiable public-key algorithm.
    /// Applications that need maximum compatibility should use PROV_EC_ECNRA_FULL instead.
    /// </summary>
    CspEcNraSig = 15,

    /// <summary>
    /// This CSP supports encryption, digital signatures, hashing, key generation, and key exchange using the elliptic curve DSA nonrepudiable public-key algorithm.
    /// </summary>
    CspEcDsaFull = 16,

    /// <summary>
    /// This CSP supports encryption, digital signatures, hashing, key generation,
    /// and key exchange using the elliptic curve DSA nonrepudiable public-key algorithm.
    /// </summary>
    CspEcNraFull = 17,

    /// <summary>
    /// This CSP supports Schannel-type key exchange protocols.
    /// </summary>
    CspDhSchannel = 18,

    /// <summary>
    /// This CSP supports Spyrus LYNKS encryption using Skipjack on a LYNKS device.
    /// </summary>
    CspSpyrusLynks = 20,

    /// <summary>
    /// This CSP supports random number generation.
    /// </summary>
    CspRng = 21,

    /// <summary>
    /// This CSP supports hashing using SHA, encryption using DES, key-pair generation, and key exchange using RSA-512. RSA-512 is useful because all Internet software-export regulations in the United States have relaxed export restrictions to allow export of software that can export using the RSA public-key algorithm with keys no larger than 512 bits. To share this software worldwide, RSA-512 is updated monthly by Microsoft.
    /// </summary>
    CspIntelSec = 22,

    /// <summary>
    /// This type of provider is no longer used.
    /// </summary>
    CspReplaceOwf = 23,

    /// <summary>
    /// This CSP supports encryption using the AES algorithm, digital signatures, hashing, key generation, and random number generation.
    /// </summary>
    CspRsaAes = 24
}
