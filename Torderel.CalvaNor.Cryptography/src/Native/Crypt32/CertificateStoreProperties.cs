/*
 * Property id for CertGetStoreProperty; 0x1000 requests the store's localized name as a UTF-16
 * string.
 */
#pragma warning disable SA1300 // Element should begin with uppercase letter
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Crypt32;

internal enum CertificateStoreProperties : uint
{
    CERT_STORE_LOCALIZED_NAME_PROP_ID = 0x1000,
}
