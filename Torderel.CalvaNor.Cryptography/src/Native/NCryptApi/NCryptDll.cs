/*
 * Declares P/Invoke entry points into ncrypt.dll for CNG key storage: listing storage providers,
 * opening one, enumerating and opening its keys, reading properties, and freeing objects and
 * buffers. Keys are reached only through a provider handle, so the provider is opened first; its
 * key names are then enumerated and a key is opened by name. Each call returns SECURITY_STATUS
 * rather than a bool, so success is judged by that status.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Torderel.CalvaNor.Foundation.System.Native;

using Microsoft.Win32.SafeHandles;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

internal static class NCryptDll
{
    const string DllName = "ncrypt.dll";

    [DllImport(DllName, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern SECURITY_STATUS NCryptFreeObject(nint phObject);

    [DllImport(DllName, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern SECURITY_STATUS NCryptFreeBuffer(nint phObject);

    [DllImport(DllName, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern SECURITY_STATUS NCryptEnumStorageProviders(
        out uint pdwCount,
        out SafeCngProviderNameListHandle ppProviderList,
        EnumCngProvidersFlags dwFlags);

    [DllImport(DllName, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern SECURITY_STATUS NCryptOpenStorageProvider(
        out SafeCngProviderHandle phProvider,
        string pszProviderName,
        OpenStorageProviderFlags dwFlags = OpenStorageProviderFlags.None);

    /// <summary>
    /// ppEnumState is passed by ref so one state carries across calls. Each call yields one key
    /// name, and the status signals when no more names remain.
    /// </summary>
    [DllImport(DllName, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern SECURITY_STATUS NCryptEnumKeys(
        SafeCngProviderHandle hProvider,
        string? pszScope,
        out SafeCngKeyNameHandle ppKeyName,
        ref SafeCngEnumState ppEnumState,
        EnumCngKeysFlags dwFlags);

    [DllImport(DllName, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern SECURITY_STATUS NCryptOpenKey(
        SafeCngProviderHandle hProvider,
        out SafeCngKeyHandle phKey,
        string pszKeyName,
        KeyNumber legacyKeySpec,
        OpenKeyFlags dwFlags);

    /// <summary>
    /// A second overload of the same export that wraps the opened key in SafeNCryptKeyHandle, the
    /// handle type one Crypt32 CryptExportPublicKeyInfo overload accepts.
    /// </summary>
    [DllImport(DllName, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern SECURITY_STATUS NCryptOpenKey(
        SafeCngProviderHandle hProvider,
        out SafeNCryptKeyHandle phKey,
        string pszKeyName,
        KeyNumber legacyKeySpec,
        OpenKeyFlags dwFlags);

    /// <summary>
    /// cbOutput is the buffer size in bytes, and pcbResult returns the bytes written or needed. A
    /// call with a zero size can therefore learn the length before a second read with a buffer that
    /// large.
    /// </summary>
    [DllImport(DllName, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern SECURITY_STATUS NCryptGetProperty(
        SafeCngObjectHandle hObject,
        string pszProperty,
        SafeHGlobalMemoryHandle pbOutput,
        uint cbOutput,
        ref uint pcbResult,
        GetPropertyFlags dwFlags);
}
