using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

/// <summary>
/// Field order, types and the Unicode charset must match the native structure, because instances
/// are filled by Marshal.PtrToStructure. Reordering or retyping fields breaks reading.
/// The LPWStr fields are marshalled into new managed strings.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NCryptKeyName
{
    private string pszName;          // Name of the KSP key.
    private string pszAlgId;          // Algorithm name of the key.
    /// A value that corresponds to the legacy key spec for the key as described in KeyNumber.
    ///
    /// This value is zero if the key should not be opened through the CryptAcquireContext (MSCAPI) API.
    ///
    /// If MSCAPI cannot open the key, the MSKSP uses a value of KEY_NUMBER_DWORD that matches the type of key with the specified name.
    ///
    /// If the key was created using another key storage provider (KSP), the dwLegacyKeySpec is set to a value of KEY_NUMBER_DWORD
    /// that matches the type of key with the specified name.
    ///
    /// See https://learn.microsoft.com/en-us/windows/win32/api/ncrypt/ns-ncrypt-ncrypt_key_name#members for a full description.
    private uint  dwLegacyKeySpec;    // Legacy flag for the key.
    private uint  dwFlags;            // Key name flags.

    /// <summary>
    /// Name of the KSP key.
    /// </summary>
    public string Name => this.pszName;

    /// <summary>
    /// Algorithm name of the key.
    /// A new CngAlgorithm is built on every read, and a null or empty algorithm name throws.
    /// </summary>
    public CngAlgorithm AlgId => new CngAlgorithm(this.pszAlgId);

    /// <summary>
    /// Legacy flag for the key.
    /// </summary>
    public KeyNumber KeyNumber => (KeyNumber)this.dwLegacyKeySpec;

    /// <summary>
    /// Key name flags.
    /// </summary>
    public uint Flags => this.dwFlags;
}
