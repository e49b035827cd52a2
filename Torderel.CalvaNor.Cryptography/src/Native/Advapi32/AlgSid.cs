/*
 * Sub-id values for the low bits of an algorithm id, grouped by the class and type they pair with.
 * AlgId ORs them in, so each must stay below 1 << 9 to keep clear of the type field.
 */
#pragma warning disable SA1503 // Braces should not be omitted
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

internal enum AlgSidGeneric
{
    /* algtype = ALG_CLASS_ANY | ALG_TYPE_ANY */
    ANY = 0,
}

internal enum AlgSidGeneric3Party
{
    /* algtype = ALG_CLASS_ANY | ALG_TYPE_THIRDPARTY */
    THIRDPARTY_ANY = 0
}

internal enum AlgSidFortezza
{
    /* Fortezza sub-ids */
    SKIPJACK = 10,
    TEK = 11,
}

internal enum AlgSidDss
{
    /* algtype = (ALG_CLASS_SIGNATURE | ALG_TYPE_DSS */

    DSS_ANY = 0,
    DSS_PKCS = 1,
    DSS_DMS = 2,
    ECDSA = 3,
}

internal enum AlgSidRsa
{
    /* algtype = (ALG_CLASS_SIGNATURE | ALG_TYPE_RSA */

    RSA_ANY = 0,
    RSA_PKCS = 1,
    RSA_MSATWORK = 2,
    RSA_ENTRUST = 3,
    RSA_PGP = 4,
}

/// <summary>
/// The values are not contiguous: 2, 10 and 11 have no member, so casting those numbers gives
/// unnamed values.
/// </summary>
internal enum AlgSidBlockCipher
{
    /* algtype = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK */

    DES = 1,
    TrippleDES = 3,
    DESX = 4,
    IDEA = 5,
    CAST = 6,
    SAFERSK64 = 7,
    SAFERSK128 = 8,
    TrippleDES_112 = 9,
    CYLINK_MEK = 12,
    RC5 = 13,
    AES_128 = 14,
    AES_192 = 15,
    AES_256 = 16,
    AES = 17,
}

/// <summary>
/// SHA and SHA1 share the value 4, so turning that value back into a name may yield either one.
/// </summary>
internal enum AlgSidHash
{
    /* algtype = (ALG_CLASS_HASH | AlgType.ANY */

    MD2 = 1,
    MD4 = 2,
    MD5 = 3,
    SHA = 4,
    SHA1 = 4,
    MAC = 5,
    RIPEMD = 6,
    RIPEMD160 = 7,
    SSL3SHAMD5 = 8,
    HMAC = 9,
    TLS1PRF = 10,
    HASH_REPLACE_OWF = 11,
    SHA_256 = 12,
    SHA_384 = 13,
    SHA_512 = 14,
}
