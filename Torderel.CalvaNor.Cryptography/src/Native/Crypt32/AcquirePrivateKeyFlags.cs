/*
 * Option bits for CryptAcquireCertificatePrivateKey, combined with bitwise OR. The low bits are
 * independent options, while the NCrypt bits choose whether a CNG key may, should or must be
 * returned.
 */
#pragma warning disable SA1500 // Braces should not share line
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Crypt32;

[Flags]
internal enum AcquirePrivateKeyFlags : uint
{
    None = 0,
    CRYPT_ACQUIRE_CACHE_FLAG = 0x00000001,
    CRYPT_ACQUIRE_USE_PROV_INFO_FLAG = 0x00000002,
    CRYPT_ACQUIRE_COMPARE_KEY_FLAG = 0x00000004,
    CRYPT_ACQUIRE_NO_HEALING = 0x00000008,
    CRYPT_ACQUIRE_SILENT_FLAG = 0x00000040,
    CRYPT_ACQUIRE_WINDOW_HANDLE_FLAG = 0x00000080,
    /// <summary>
    /// The mask covers the three NCrypt choice bits that follow it, 0x10000, 0x20000 and 0x40000,
    /// so AND-ing with it isolates whichever one is set.
    /// </summary>
    CRYPT_ACQUIRE_NCRYPT_KEY_FLAGS_MASK = 0x00070000,
    CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG = 0x00010000,
    CRYPT_ACQUIRE_PREFER_NCRYPT_KEY_FLAG = 0x00020000,
    CRYPT_ACQUIRE_ONLY_NCRYPT_KEY_FLAG = 0x00040000,
}
