namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

/// <summary>
/// Bits combine. CRYPT_VERIFYCONTEXT takes up the top four bits.
/// </summary>
[Flags]
internal enum AcquireContextFlags : uint {
    None = 0,
    CRYPT_VERIFYCONTEXT = 0xF0000000,
    CRYPT_NEWKEYSET = 0x00000008,
    CRYPT_DELETEKEYSET = 0x00000010,
    CRYPT_MACHINE_KEYSET = 0x00000020,
    CRYPT_SILENT = 0x00000040,
    CRYPT_DEFAULT_CONTAINER_OPTIONAL = 0x00000080
}
