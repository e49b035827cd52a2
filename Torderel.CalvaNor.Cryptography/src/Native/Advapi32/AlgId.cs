/*
 * Builds CryptoAPI algorithm ids by OR-ing a class from AlgClass, a type from AlgType and a sub-id
 * from the AlgSid enums, which sit in separate bit ranges. For example, CALG_SHA_256 is HASH 4<<13
 * = 0x8000, plus type ANY 0, plus sub-id 12, giving 0x800C. CALG_AES_256 is 0x6000 | BLOCK 0x600 |
 * 16, giving 0x6610.
 */
#pragma warning disable SA1503 // Braces should not be omitted
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

internal enum AlgId
{
    CALG_MD2 = ((int)AlgClass.HASH | (int)AlgType.ANY | (int)AlgSidHash.MD2),
    CALG_MD4 = ((int)AlgClass.HASH | (int)AlgType.ANY | (int)AlgSidHash.MD4),
    CALG_MD5 = ((int)AlgClass.HASH | (int)AlgType.ANY | (int)AlgSidHash.MD5),
    CALG_SHA = ((int)AlgClass.HASH | (int)AlgType.ANY | (int)AlgSidHash.SHA),
    /// <summary>
    /// AlgSidHash.SHA and SHA1 are both 4, so CALG_SHA and CALG_SHA1 share the value 0x8004 and are
    /// aliases of one enum value.
    /// </summary>
    CALG_SHA1 = ((int)AlgClass.HASH | (int)AlgType.ANY | (int)AlgSidHash.SHA1),

    CALG_RSA_SIGN = ((int)AlgClass.SIGNATURE | (int)AlgType.RSA | (int)AlgSidRsa.RSA_ANY),
    CALG_DSS_SIGN = ((int)AlgClass.SIGNATURE | (int)AlgType.DSS | (int)AlgSidDss.DSS_ANY),
    /// <summary>
    /// Type and sub-id are both zero here, so CALG_NO_SIGN is the bare signature class, 0x2000.
    /// </summary>
    CALG_NO_SIGN = ((int)AlgClass.SIGNATURE | (int)AlgType.ANY | (int)AlgSidGeneric.ANY),

    CALG_RSA_KEYX = ((int)AlgClass.KEY_EXCHANGE | (int)AlgType.RSA | (int)AlgSidRsa.RSA_ANY),
    CALG_DES = ((int)AlgClass.DATA_ENCRYPT | (int)AlgType.BLOCK | (int)AlgSidBlockCipher.DES),
    CALG_3DES_112 = ((int)AlgClass.DATA_ENCRYPT | (int)AlgType.BLOCK | (int)AlgSidBlockCipher.TrippleDES_112),
    CALG_3DES = ((int)AlgClass.DATA_ENCRYPT | (int)AlgType.BLOCK | (int)AlgSidBlockCipher.TrippleDES),

    CALG_AES_128 = ((int)AlgClass.DATA_ENCRYPT | (int)AlgType.BLOCK | (int)AlgSidBlockCipher.AES_128),
    CALG_AES_192 = ((int)AlgClass.DATA_ENCRYPT | (int)AlgType.BLOCK | (int)AlgSidBlockCipher.AES_192),
    CALG_AES_256 = ((int)AlgClass.DATA_ENCRYPT | (int)AlgType.BLOCK | (int)AlgSidBlockCipher.AES_256),
    CALG_AES = ((int)AlgClass.DATA_ENCRYPT | (int)AlgType.BLOCK | (int)AlgSidBlockCipher.AES),

    CALG_SHA_256 = ((int)AlgClass.HASH | (int)AlgType.ANY | (int)AlgSidHash.SHA_256),
    CALG_SHA_384 = ((int)AlgClass.HASH | (int)AlgType.ANY | (int)AlgSidHash.SHA_384),
    CALG_SHA_512 = ((int)AlgClass.HASH | (int)AlgType.ANY | (int)AlgSidHash.SHA_512),

    CALG_ECDSA = ((int)AlgClass.SIGNATURE | (int)AlgType.DSS | (int)AlgSidDss.ECDSA),
    /// <summary>
    /// These two are literals. 0xAA05 equals KEY_EXCHANGE 0xA000 | DH 0xA00 | 5, and 0xAE06 equals
    /// 0xA000 | ECDH 0xE00 | 6.
    /// </summary>
    CALG_ECDH = 0xAA05, /* ALG_CLASS_KEY_EXCHANGE | ALG_TYPE_DH | ALG_SID_ECDH */
    CALG_ECDH_EPHEM = 0xAE06, /* ALG_CLASS_KEY_EXCHANGE | ALG_TYPE_ECDH | ALG_SID_ECDH_EPHEM */

    CALG_NULLCIPHER = ((int)AlgClass.DATA_ENCRYPT | (int)AlgType.ANY | (int)AlgSidGeneric.ANY /* = 0 (note: should be reserved!) */),
    /// <summary>
    /// THIRDPARTY is bit 12, above the three-bit type field, so these ids carry it beside their
    /// class with a zero sub-id. The key exchange id is 0xA000 | 0x1000 = 0xB000.
    /// </summary>
    CALG_THIRDPARTY_KEY_EXCHANGE = ((int)AlgClass.KEY_EXCHANGE | (int)AlgType.THIRDPARTY | (int)AlgSidGeneric3Party.THIRDPARTY_ANY),
    CALG_THIRDPARTY_SIGNATURE = ((int)AlgClass.SIGNATURE | (int)AlgType.THIRDPARTY | (int)AlgSidGeneric3Party.THIRDPARTY_ANY),
    CALG_THIRDPARTY_CIPHER = ((int)AlgClass.DATA_ENCRYPT | (int)AlgType.THIRDPARTY | (int)AlgSidGeneric3Party.THIRDPARTY_ANY),
    CALG_THIRDPARTY_HASH = ((int)AlgClass.HASH | (int)AlgType.THIRDPARTY | (int)AlgSidGeneric3Party.THIRDPARTY_ANY),
}
