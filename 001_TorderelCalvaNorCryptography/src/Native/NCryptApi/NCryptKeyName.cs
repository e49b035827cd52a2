using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

/// <summary>
/// Field order, types and the Unicode charset must match the native structure, because instances
/// are filled by Marshal.PtrToStructure. Reordering or retyping fields breaks reading.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NCryptKeyName
{
    private string pszName;          // Name of the KSP key.
    private string pszAlgId;          // Algorithm name of the key.
    private uint  dwLegacyKeySpec;    // Legacy flag for the key.
    private uint  dwFlags;            // Key name flags.

    /// <summary>
    /// Name of the KSP key.
    /// </summary>
    public string Name => this.pszName;

    /// <summary>
    /// Algorithm name of the key.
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
