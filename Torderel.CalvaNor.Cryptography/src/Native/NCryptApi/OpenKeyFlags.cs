/*
 * Flags for NCryptOpenKey, combinable with OR. NCRYPT_MACHINE_KEY_FLAG has the same 0x20 as
 * CngKeyType and EnumCngKeysFlags.MachineKey, so values cast between those enums keep their
 * meaning.
 */
#pragma warning disable SA1500 // Braces should not share line
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

[Flags]
internal enum OpenKeyFlags : uint
{
    None = 0,
    NCRYPT_MACHINE_KEY_FLAG = 0x00000020,
    NCRYPT_SILENT_FLAG = 0x00000040,
    NCRYPT_AUTHORITY_KEY_FLAG = 0x00000100,
}
