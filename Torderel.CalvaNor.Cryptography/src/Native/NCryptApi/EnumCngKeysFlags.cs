/*
 * Flags for NCryptEnumKeys. MachineKey lists machine keys instead of the current user's, and
 * Silent suppresses any UI; the two can be OR-ed together.
 */
#pragma warning disable SA1500 // Braces should not share line
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

[Flags]
internal enum EnumCngKeysFlags : uint
{
    None = 0,
    MachineKey = 0x00000020,
    Silent = 0x00000040,
}
