using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

#region unsorted

/// <summary>
/// Mirrors the native NCryptKeyName layout. Field order and types must not change, or
/// PtrToStructure reads the wrong offsets. The LPWStr fields are marshalled into new managed
/// strings.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NCryptKeyName
{
    /// The name of the key.
    [MarshalAs(UnmanagedType.LPWStr)]
    string pszName;

    /// The name of the algorithm that the key is associated with.
    [MarshalAs(UnmanagedType.LPWStr)]
    string pszAlgId;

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
    uint dwLegacyKeySpec;

    /// The key name flags.
    uint dwFlags;

    public string Name
    {
        get
        {
            return pszName;
        }
    }

    public CngAlgorithm AlgId
    {
        get
        {
            // A new CngAlgorithm is built on every read, and a null or empty algorithm name
            // throws.
            return new CngAlgorithm(pszAlgId);
        }
    }

    public KeyNumber KeyNumber
    {
        get
        {
            return (KeyNumber)dwLegacyKeySpec;
        }
    }

    public uint Flags
    {
        get
        {
            return dwFlags;
        }
    }
}
#endregion
