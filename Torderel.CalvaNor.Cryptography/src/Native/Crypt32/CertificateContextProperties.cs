/*
 * Property id for CertGetCertificateContextProperty; 2 selects the key provider info.
 */
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Crypt32;

internal enum CertificateContextProperties : uint
{
    CERT_KEY_PROV_INFO_PROP_ID = 2,
}
