/*
 * Flags for NCryptGetProperty. NCRYPT_PERSIST_ONLY_FLAG reads only a persisted property value, and
 * NCRYPT_SILENT_FLAG forbids UI during the read.
 */
#pragma warning disable SA1500 // Braces should not share line
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

[Flags]
internal enum GetPropertyFlags : uint
{
    None = 0,
    NCRYPT_PERSIST_ONLY_FLAG = 0x40000000,
    NCRYPT_SILENT_FLAG = 0x00000040,
}
