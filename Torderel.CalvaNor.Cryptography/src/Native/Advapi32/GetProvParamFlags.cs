/*
 * Flags for CryptGetProvParam. With an enumerating parameter such as PP_ENUMALGS, CRYPT_FIRST
 * restarts the enumeration and CRYPT_NEXT returns the following item.
 */
#pragma warning disable SA1500 // Braces should not share line
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

[Flags]
internal enum GetProvParamFlags : uint
{
    None = 0,
    CRYPT_FIRST = 0x00000001,
    CRYPT_NEXT = 0x00000002,
    CRYPT_SGC_ENUM = 0x00000004,
}
