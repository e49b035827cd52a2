/*
 * Declares P/Invoke entry points into advapi32.dll for the legacy CryptoAPI: listing providers,
 * opening and releasing a provider context, reading provider parameters, and getting a user key
 * and its parameters. A context from CryptAcquireContextW is the input to CryptGetProvParam and
 * CryptGetUserKey, and the key handle returned by CryptGetUserKey is the input to
 * CryptGetKeyParam. Each import sets SetLastError, so on a false return the Win32 error must be
 * read right after the call, before another call can overwrite it.
 */
using System.Runtime.InteropServices;

using Torderel.CalvaNor.Foundation.System.Native;

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

internal static class Advapi32Dll
{
    const string DllName = "advapi32.dll";

    /// <summary>
    /// ExactSpelling with the W name binds straight to the UTF-16 export. dwIndex counts up from 0,
    /// and the call returns false once the list is exhausted. pcbProvName goes in as the buffer
    /// size in bytes and comes back as the size written or needed.
    /// </summary>
    [DllImport(DllName, SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptEnumProvidersW(
        uint dwIndex,
        nint pdwReserved,
        EnumProvidersFlags dwFlags,
        out ProviderType pdwProvType,
        SafeHGlobalMemoryHandle szProvName,
        ref uint pcbProvName);

    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptReleaseContext(
        nint hProv,
        ReleaseContextFlags dwFlags);

    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptDestroyKey(nint hKey);

    [DllImport(DllName, SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptAcquireContextW(
        out SafeCspProviderHandle hProv,
        string? szContainer,
        string? szProvider,
        ProviderType dwProvType,
        AcquireContextFlags dwFlags);

    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptGetProvParam(
        SafeCspProviderHandle hProv,
        ProvParam dwParam,
        SafeHGlobalMemoryHandle pbData,
        ref uint pdwDataLen,
        GetProvParamFlags dwFlags);

    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptGetUserKey(
        SafeCspProviderHandle hProv,
        System.Security.Cryptography.KeyNumber dwKeySpec,
        out SafeCspUserKeyHandle phUserKey);

    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptGetKeyParam(
        SafeCspUserKeyHandle hKey,
        KeyParam dwParam,
        SafeHGlobalMemoryHandle pbData,
        ref uint pdwDataLen,
        GetKeyParamFlags dwFlags);
}
