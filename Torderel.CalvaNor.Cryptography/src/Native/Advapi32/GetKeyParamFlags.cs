/*
 * Flags argument for CryptGetKeyParam. Only None is defined, so the uint flags value passed is
 * zero.
 */
#pragma warning disable SA1500 // Braces should not share line
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

[Flags]
internal enum GetKeyParamFlags : uint
{
    None = 0,
}
