/*
 * Algorithm type codes for bits 9 to 11 of an algorithm id, 0 to 7 shifted left by 9. THIRDPARTY
 * instead sets bit 12, above that field.
 */
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

internal enum AlgType
{
    ANY = (0 << 9),
    DSS = (1 << 9),
    RSA = (2 << 9),
    BLOCK = (3 << 9),
    STREAM = (4 << 9),
    DH = (5 << 9),
    SECURECHANNEL = (6 << 9),
    ECDH = (7 << 9),
    THIRDPARTY = (1 << 12),
}
