/*
 * Flags for NCryptEnumStorageProviders. NCRYPT_SILENT_FLAG, 0x40, asks providers not to show UI,
 * and None passes zero.
 */
#pragma warning disable SA1500 // Braces should not share line
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

[Flags]
internal enum EnumCngProvidersFlags : uint
{
    None = 0,
    NCRYPT_SILENT_FLAG = 0x00000040
}
