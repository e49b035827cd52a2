namespace Torderel.CalvaNor.Cryptography.Native;

/// <summary>
/// Raw status and flag values that get compared with native results. The unsigned base type lets
/// HRESULTs at or above 0x80000000 be plain literals, but comparing them with a signed int status
/// needs an unchecked cast.
/// </summary>
internal enum Define : uint {
    ERROR_SUCCESS = 0x00,
    ERROR_NO_MORE_ITEMS = 0x103,
    ERROR_NOT_FOUND = 0x490,

    NCRYPT_MACHINE_KEY_FLAG = 0x20, // NCryptClientDotNet.NCRYPT_MACHINE_KEY_FLAG
    NCRYPT_SILENT_FLAG = 0x40, // NCryptClientDotNet.NCRYPT_SILENT_FLAG

    /// <summary>
    /// Prevents NCryptOpenKey from requesting a handle to the parent object.
    /// Closing the handle to the parent object releases the persisted object itself.
    /// (Certutil.exe automatically specifies this flag.)
    /// Since the remarks section of the related Microsft Windows documentation is not clear about
    /// the default flag value and the propagated alternatives, it is questionable whether
    /// this flag is used sensefull since in this context no value is provided as default in the code.
    /// </summary>
    NCRYPT_AUTHORITY_KEY_FLAG = 0x00000100,
    NCRYPT_PERSIST_ONLY_FLAG = 0x40000000,

    /// <summary>
    /// Indicates that the key is a CNG key. This value providers for the usage of the <see cref="BaseCryptoServiceProvider"/> 
    /// see must include "//"https://learn.microsoft.com/en-us/windows/win32/security/nf-wincrypt-cryptacquirecertificateprivatekey#remarks"//" for the SafeHandle pvKey parameter.
    /// </summary>
    CERT_NCRYPT_KEY_SPEC = 0xFFFFFFFF,

    /// <summary>
    /// SCARD_ codes come from the smart card subsystem, while NTE_ codes come from the key storage
    /// layer.
    /// </summary>
    SCARD_E_INVALID_PARAMETER = 0x80100004,
    SCARD_W_WRONG_CHV = 0x8010006B, // pin error
    SCARD_W_CARD_NOT_AUTHENTICATED = 0x8010006F, // pin blocked
    SCARD_E_NO_READERS_AVAILABLE = 0x8010002E,
    SCARD_E_NO_SMARTCARD = 0x8010000C,

    NTE_KEYSET_NOT_DEF = 0x80090019, // container not found, max caption count reached
    NTE_BAD_KEYSET = 0x80090016, // pin error
    NTE_NO_KEY = 0x8009000D, // object not found
    NTE_BAD_TYPE = 0x8009000A, // key not persisted, closing it with NCryptFreeObject is enough
    NTE_NOT_FOUND = 0x80090011, // The object was not found. [NCRYPT_PERSIST_ONLY_FLAG, MS_PLATFORM_CRYPTO_PROVIDER]

    REGDB_E_KEYMISSING = 0x80040152, // The parameter has an unrecognized value  [MS_PLATFORM_CRYPTO_PROVIDER]
    REGDB_E_INVALIDVALUE = 0x80040153, // Unknown key identifier
}
