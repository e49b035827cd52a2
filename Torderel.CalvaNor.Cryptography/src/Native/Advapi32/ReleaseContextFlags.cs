/*
 * Flags for CryptReleaseContext, which takes a uint flags value. Only None is defined, so releases
 * pass zero.
 */
#pragma warning disable SA1500 // Braces should not share line
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

[Flags]
internal enum ReleaseContextFlags : uint
{
    None = 0,
}
