/*
 * Algorithm class codes for bits 13 to 15 of a CryptoAPI algorithm id. ALL sets all three bits,
 * 0xE000, so it also works as a mask.
 */
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

internal enum AlgClass
{
    ANY = (0 << 13),
    SIGNATURE = (1 << 13),
    MSG_ENCRYPT = (2 << 13),
    DATA_ENCRYPT = (3 << 13),
    HASH = (4 << 13),
    KEY_EXCHANGE = (5 << 13),
    ALL = (7 << 13)
}
