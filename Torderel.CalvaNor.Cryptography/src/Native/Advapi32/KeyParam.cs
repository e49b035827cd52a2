/*
 * Parameter ids passed as dwParam to CryptGetKeyParam, numbered 1 to 44 without gaps. The uint
 * base matches the native DWORD.
 */
#pragma warning disable SA1602 // Enumeration items should be documented

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

internal enum KeyParam : uint
{
    KP_IV = 1,
    KP_SALT = 2,
    KP_PADDING = 3,
    KP_MODE = 4,
    KP_MODE_BITS = 5,
    KP_PERMISSIONS = 6,
    /// <summary>
    /// KP_ALGID yields the key's algorithm id, whose value can be compared against the AlgId
    /// members.
    /// </summary>
    KP_ALGID = 7,
    KP_BLOCKLEN = 8,
    /// <summary>
    /// KP_KEYLEN yields the key length in bits as a four-byte value.
    /// </summary>
    KP_KEYLEN = 9,
    KP_SALT_EX = 10,
    KP_P = 11,
    KP_G = 12,
    KP_Q = 13,
    KP_X = 14,
    KP_Y = 15,
    KP_RA = 16,
    KP_RB = 17,
    KP_INFO = 18,
    KP_EFFECTIVE_KEYLEN = 19,
    KP_SCHANNEL_ALG = 20,
    KP_CLIENT_RANDOM = 21,
    KP_SERVER_RANDOM = 22,
    KP_RP = 23,
    KP_PRECOMP_MD5 = 24,
    KP_PRECOMP_SHA = 25,
    KP_CERTIFICATE = 26,
    KP_CLEAR_KEY = 27,
    KP_PUB_EX_LEN = 28,
    KP_PUB_EX_VAL = 29,
    KP_KEYVAL = 30,
    KP_ADMIN_PIN = 31,
    KP_KEYEXCHANGE_PIN = 32,
    KP_SIGNATURE_PIN = 33,
    KP_PREHASH = 34,
    KP_ROUNDS = 35,
    KP_OAEP_PARAMS = 36,
    KP_CMS_KEY_INFO = 37,
    KP_CMS_DH_KEY_INFO = 38,
    KP_PUB_PARAMS = 39,
    KP_VERIFY_PARAMS = 40,
    KP_HIGHEST_VERSION = 41,
    KP_GET_USE_COUNT = 42,
    KP_PIN_ID = 43,
    KP_PIN_INFO = 44,
}
