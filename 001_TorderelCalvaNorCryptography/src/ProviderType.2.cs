using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography.Native;

namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// The flags to determine the cryptographic provider type. The provider
/// type needs to be determined based on the certificate the provider was
/// created. For this the extension "1.3.6.1.4.1.311.10.1" of the
/// <see cref="X509Certificate2"/> object must be addressed in order to
/// retrieve the value that maps to one of the provider type flags.
/// This object id is also called "CERT_KEY_PROV_INFO_PROP_ID" and the
/// operation on retrieving the encoded cert provider information
/// is "CERT_STORE_PROV_MSG" <see cref="Native.CryptEncodingOperation.CERT_STORE_PROV_MSG"/>.
/// The byte array retrieved represents a <see cref="Native.CryptKeyProviderInformation"/>
/// object.
/// </summary>
public enum ProviderType : uint {
    /// <summary>
    /// custom informal flag to indicate a CNG (Cryptography Next Generation)
    /// </summary>
    CNG = 0x00,
    /// <summary>
    /// RSA full cyptographic provider (RSA signature and encryption)
    /// </summary>
    CSP_RSA_FULL = 0x01,
    /// <summary>
    /// These values are compared with stored provider type codes, so they must not be renumbered.
    /// They are not contiguous: 0x07 to 0x0b and 0x13 have no member, so a cast can produce an
    /// unnamed value. CNG = 0 is not a CryptoAPI code.
    /// </summary>
    CSP_RSA_SIG = 0x02,
    CSP_DSS = 0x03,
    CSP_FORTEZZA = 0x04,
    CSP_MS_EXCHANGE = 0x05,
    CSP_SSL = 0x06,
    CSP_RSA_SCHANNEL = 0x0c,
    CSP_DSS_DH = 0x0d,
    CSP_EC_ECDSA_SIG = 0x0e,
    CSP_EC_ECNRA_SIG = 0x0f,
    CSP_EC_ECDSA_FULL = 0x10,
    CSP_EC_ECNRA_FULL = 0x11,
    CSP_DH_SCHANNEL = 0x12,
    CSP_SPYRUS_LYNKS = 0x14,
    CSP_RNG = 0x15,
    CSP_INTEL_SEC = 0x16,
    CSP_REPLACE_OWF = 0x17,
    CSP_RSA_AES = 0x18
}
