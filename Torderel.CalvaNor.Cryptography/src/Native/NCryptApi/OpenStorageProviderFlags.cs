/*
 * Flags for NCryptOpenStorageProvider, whose declaration defaults this argument to None. The
 * silent flag 0x40 matches the same bit in the other NCrypt flag enums, though this enum keeps an
 * int base type.
 */
#pragma warning disable SA1501 // Statement should not be on a single line
#pragma warning disable SA1503 // Braces should not be omitted
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

[Flags]
internal enum OpenStorageProviderFlags
{
    None = 0,
    NCRYPT_SILENT_FLAG = 0x00000040,
}
