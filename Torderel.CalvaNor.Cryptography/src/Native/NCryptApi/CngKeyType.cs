/*
 * Flag bits for a CNG key's scope. NCRYPT_MACHINE_KEY_FLAG, 0x20, marks a machine-wide key; None
 * means a per-user key.
 */
#pragma warning disable SA1500 // Braces should not share line
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

[Flags]
internal enum CngKeyType : uint
{
    None = 0,
    NCRYPT_MACHINE_KEY_FLAG = 0x00000020,
}
