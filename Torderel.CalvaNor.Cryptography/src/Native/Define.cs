namespace Torderel.CalvaNor.Cryptography.Native;

/// <summary>
/// This enum mixes Win32 error codes, NCrypt flags and HRESULTs. HRESULTs with the high bit set are
/// written as unchecked negative ints so they fit uint, for example -2146893811 equals 0x8009000D.
/// Comparing them with a signed int status needs an unchecked cast. SCARD_ codes come from the
/// smart card subsystem, while NTE_ codes come from the key storage layer.
/// </summary>
internal enum Define : uint
{
    /// <summary>
    /// no error
    /// </summary>
    ERROR_SUCCESS = 0u,

    /// <summary>
    /// "No more data is available." 0x00000103
    /// </summary>
    ERROR_NO_MORE_ITEMS = 0x00000103,

    /// <summary>
    /// "Cannot find object or property." 0x00000490
    /// or "The requested operation requires more privileges."
    /// </summary>
    ERROR_NOT_FOUND = 0x00000490,

    /// <summary>
    /// NCryptOpenKey: The key is created or opened in the local computer.if *this flag is not set, the key is* created/opened in the current user´s profile context.
    /// NCryptCreatePersistedKey: Stores *the key on a per-machine basis. If this flag is not* set, the key is stored on a per-user basis.
    /// </summary>
    NCRYPT_MACHINE_KEY_FLAG = 0x00000020,

    /// <summary>
    /// The UI window should not be set. For providers, the provider must fail if user input is necessary to complete the function.
    /// </summary>
    NCRYPT_SILENT_FLAG = 0x00000040,

    /// <summary>
    /// Prevents NCryptOpenKey from requesting a handle to the parent object.
    /// Closing the handle to the parent object releases the persisted object itself.
    /// (Certutil.exe automatically specifies this flag.)
    /// Since the remarks section of the related Microsft Windows documentation is not clear about
    /// the default flag value and the propagated alternatives, it is questionable whether
    /// this flag is used sensefull since in this context no value is provided as default in the code.
    /// </summary>
    NCRYPT_AUTHORITY_KEY_FLAG = 0x00000100,

    /// <summary>
    /// The key is permanently stored in the profile store and is not physically deleted from its key store even if the NCryptFreeObject function is called.
    /// </summary>
    NCRYPT_PERSIST_ONLY_FLAG = 0x40000000,

    /// <summary>
    /// Indicates that <see cref="CertSetCertificateContextProperty"/>
    /// is to use the NCRYPT_KEY_HANDLE data structure as the data provided in the pvData parameter.
    ///
    /// Defined in wincrypt.h as: #define CERT_NCRYPT_KEY_SPEC      0xFFFFFFFF
    /// </summary>
    CERT_NCRYPT_KEY_SPEC = 0xFFFFFFFF,

    /// <summary>
    /// Smart card APIs
    /// https://learn.microsoft.com/en-us/windows/win32/secauthn/authentication-return-values
    /// </summary>
    /// <remarks>
    ///     0x80100004
    /// </remarks>
    SCARD_E_INVALID_PARAMETER = 0x80100004,

    /// <summary>
    /// SCard Windows
    /// https://learn.microsoft.com/en-us/windows/win32/secauthn/authentication-return-values
    /// </summary>
    /// <remarks>
    ///     0x8010006B
    /// </remarks>
    SCARD_W_WRONG_CHV = 0x8010006B,

    /// <summary>
    /// Smart card
    /// https://learn.microsoft.com/en-us/windows/win32/secauthn/authentication-return-values
    /// </summary>
    /// <remarks>
    /// The user could not be authenticated. The token's personal identification number (PIN) might have been
    /// entered incorrectly or the token might be unusable.
    /// PKCS #11 equivalent: CKR_PIN_INCORRECT.
    /// 0x8010006F
    /// </remarks>
    SCARD_W_CARD_NOT_AUTHENTICATED = 0x8010006F,

    /// <summary>
    /// SCard general errors
    /// https://learn.microsoft.com/en-us/windows/win32/secauthn/authentication-return-values
    /// </summary>
    /// <remarks>
    ///     0x8010002E
    /// </remarks>
    SCARD_E_NO_READERS_AVAILABLE = 0x8010002E,

    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/secauthn/authentication-return-values
    /// </summary>
    /// <remarks>
    ///     0x8010000C
    /// </remarks>
    SCARD_E_NO_SMARTCARD = 0x8010000C,

    /// <summary>
    /// unable to identify key container name during SGC detection
    /// https://learn.microsoft.com/en-us/windows/win32/seccrypto/certificates-and-cryptography-return-values
    /// </summary>
    NTE_KEYSET_NOT_DEF = unchecked((uint)-2146893799), /* 0x80090019  */

    /// <summary>
    /// Key does not exists
    ///  https://learn.microsoft.com/en-us/windows/win32/seccrypto/certificates-and-cryptography-return-values
    /// </summary>
    NTE_BAD_KEYSET = unchecked((uint)-2146893802), /* 0x80090016  */

    /// <summary>
    /// Key does not exists
    ///  https://learn.microsoft.com/en-us/windows/win32/seccrypto/certificates-and-cryptography-return-values
    /// </summary>
    NTE_NO_KEY = unchecked((uint)-2146893811), /* 0x8009000d  */

    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/seccrypto/certificates-and-cryptography-return-values
    /// This happens when the key length is too short
    /// </summary>
    NTE_BAD_TYPE = unchecked((uint)-2146893814), /* 0x8009000a  */

    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/seccrypto/certificates-and-cryptography-return-values
    /// </summary>
    NTE_NOT_FOUND = unchecked((uint)-2146893807), /* 0x80090011  */

    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/seccrypto/certificates-and-cryptography-return-values
    /// </summary>
    CRYPT_E_NOT_FOUND = unchecked((uint)-2146885628), /* 0x80092004  */

    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/seccrypto/certificates-and-cryptography-return-values
    /// </summary>
    REGDB_E_KEYMISSING = 0x80040152,

    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/seccrypto/certificates-and-cryptography-return-values
    /// </summary>
    REGDB_E_INVALIDVALUE = 0x80040153,
}
