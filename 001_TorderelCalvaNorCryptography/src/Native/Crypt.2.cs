using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography.Native.Advapi32;
using Torderel.CalvaNor.Cryptography.Native.Crypt32;
using Torderel.CalvaNor.Cryptography.Native.NCryptApi;
using Torderel.CalvaNor.Foundation.System.Native;

namespace Torderel.CalvaNor.Cryptography.Native;

/// <summary>
/// Manifests a pure crypt api by wrapping standard c functions in a more comfortable manner.
/// </summary>
internal class Crypt
{
    /// <summary>
    /// Check given boolean value and deceide is it is a success or error by default.
    /// </summary>
    /// <param name="success"></param>
    /// <returns></returns>
    private static Define EvalSuccess(bool success)
    {
        // Turns the BOOL result into an error code, so loops can compare against
        // ERROR_NO_MORE_ITEMS instead of throwing.
        if (!success)
        {
            // GetLastWin32Error is only meaningful right after a failed P/Invoke declared with
            // SetLastError. This must therefore be called before any other native call.
            return (Define)Marshal.GetLastWin32Error();
        }
        else
        {
            return Define.ERROR_SUCCESS;
        }
    }

    #region Provider

    #region Params

    /// <summary>
    /// Gets the size of a raw prov param
    /// </summary>
    /// <param name="hProvider"></param>
    /// <param name="dwProvParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static uint GetRawProvParamSize(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags)
    {
        uint pdwDataLen = 0;

        // With no buffer, the native call only reports the required size in bytes. The value is
        // read again in a second call, so a size that grows in between makes that second call
        // fail.
        if (!Advapi32Dll.CryptGetProvParam(hProvider, dwProvParam, SafeHGlobalMemoryHandle.Zero, ref pdwDataLen, dwFlags))
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        return pdwDataLen;
    }

    /// <summary>
    /// Gets a raw prov param
    /// </summary>
    /// <param name="hProvider"></param>
    /// <param name="dwProvParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static SafeHGlobalMemoryHandle GetRawProvParam(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags)
    {
        uint pdwDataLen = GetRawProvParamSize(hProvider, dwProvParam, dwFlags);

        return GetRawProvParam(hProvider, dwProvParam, dwFlags, pdwDataLen);
    }

    /// <summary>
    /// Gets a raw prov param
    /// </summary>
    /// <param name="hProvider"></param>
    /// <param name="dwProvParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static SafeHGlobalMemoryHandle GetRawProvParam(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags, uint pdwDataLen)
    {
        // The handle is returned to the caller, who owns and disposes it. If the native call
        // fails, the exception leaves this allocation to the handle's finalizer.
        var safe = SafeHGlobalMemoryHandle.AllocHGlobal(pdwDataLen);

        if (!Advapi32Dll.CryptGetProvParam(hProvider, dwProvParam, safe, ref pdwDataLen, dwFlags))
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        // The native call may write fewer bytes than were allocated, so Size is trimmed to the
        // real length before the reads that depend on it.
        safe.Size = pdwDataLen;

        return safe;
    }

    /// <summary>
    /// Gets a DWORD prov param
    /// </summary>
    /// <param name="hProvider"></param>
    /// <param name="dwProvParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static uint GetDWORDProvParam(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags)
    {
        // DWORD params have a fixed size of 4 bytes, so the size probe is skipped. A parameter
        // longer than 4 bytes makes the native call fail and throws.
        using var safe = GetRawProvParam(hProvider, dwProvParam, dwFlags, 4);

        return safe.ReadUInt32();
    }

    /// <summary>
    /// Gets a BLOB prov param
    /// </summary>
    /// <param name="hProvider"></param>
    /// <param name="dwProvParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static byte[] GetBLOBProvParam(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags)
    {
        using var safe = GetRawProvParam(hProvider, dwProvParam, dwFlags);

        return safe.ReadBytes();
    }

    /// <summary>
    /// Gets ANSI string prov param
    /// </summary>
    /// <param name="hProvider"></param>
    /// <param name="dwProvParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static string GetAnsiStringProvParam(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags)
    {
        using var safe = GetRawProvParam(hProvider, dwProvParam, dwFlags);

        return safe.ReadStringAnsi();
    }

    #endregion Params

    #region EnumProviders

    public static List<CryptoServiceProvider> EnumProviders()
    {
        var list = new List<CryptoServiceProvider>();

        uint dwIndex = 0;
        ProviderType dwProvType;
        uint pdwProvNameLen = 0;

        var success = Define.ERROR_SUCCESS;

        // Two-pass enumeration: the first call at each index passes no buffer and only learns the
        // name length in bytes. The loop ends when the index runs past the last provider.
        while ((success = EvalSuccess(Advapi32Dll.CryptEnumProvidersW(dwIndex, IntPtr.Zero, EnumProvidersFlags.None, out dwProvType, SafeHGlobalMemoryHandle.Zero, ref pdwProvNameLen))) != Define.ERROR_NO_MORE_ITEMS)
        {
            if (success != Define.ERROR_SUCCESS)
            {
                throw new CalvaNorCryptographicException(success);
            }

            // The buffer is sized in bytes from the first pass, which already counts the
            // terminating wide null that ReadStringUni needs.
            using var pszProvName = SafeHGlobalMemoryHandle.AllocHGlobal(pdwProvNameLen);

            success = EvalSuccess((Advapi32Dll.CryptEnumProvidersW(dwIndex, IntPtr.Zero, EnumProvidersFlags.None, out dwProvType, pszProvName, ref pdwProvNameLen)));
            if (success != Define.ERROR_SUCCESS)
            {
                // The provider list can shrink between the two calls for the same index, so
                // running out here ends the list instead of raising an error.
                if (success == Define.ERROR_NO_MORE_ITEMS)
                {
                    break;
                }
                else
                {
                    throw new CalvaNorCryptographicException(success);
                }
            }

            list.Add(new CryptoServiceProvider(pszProvName.ReadStringUni(), dwProvType));

            // The index advances only after a successful read, so a failure never skips a provider
            // silently; it throws instead.
            ++dwIndex;
        }

        return list;
    }

    #endregion EnumProviders

    public static AcquireContextFlags GetAcquireContextFlags(SilentMode silentMode, CryptographicContext cryptographicContext)
    {
        var dwFlags = AcquireContextFlags.None;

        // CRYPT_SILENT forbids any provider UI, so operations that need user input fail instead of
        // prompting.
        if (SilentMode.On == silentMode)
        {
            dwFlags |= AcquireContextFlags.CRYPT_SILENT;
        }

        if (CryptographicContext.Machine == cryptographicContext)
        {
            // Selects the machine key set instead of the current user's. Container names are
            // looked up in that scope only.
            dwFlags |= AcquireContextFlags.CRYPT_MACHINE_KEYSET;
        }

        return dwFlags;
    }

    public static SafeCspProviderHandle AcquireContext(string containerName, string providerName, ProviderType providerType, AcquireContextFlags flags)
    {
        if (!Advapi32Dll.CryptAcquireContextW(out var phSafeCspProvider, containerName, providerName, providerType, flags))
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        return phSafeCspProvider;
    }

    #endregion Provider

    #region Keys

    public static CryptoServiceProviderOrCngKeyHandle AcquireCertificatePrivateKey(IntPtr pCertContext, AcquirePrivateKeyFlags dwFlags)
    {
        return AcquireCertificatePrivateKey(pCertContext, dwFlags, IntPtr.Zero);
    }

    public static CryptoServiceProviderOrCngKeyHandle AcquireCertificatePrivateKey(IntPtr pCertContext, AcquirePrivateKeyFlags dwFlags, IntPtr hWnd)
    {
        CryptoServiceProviderOrCngKeyHandle result;

        IntPtr pvParameters = IntPtr.Zero;

        // When CRYPT_ACQUIRE_WINDOW_HANDLE_FLAG is set, pvParameters is read as the parent window
        // for any UI. A zero window is rejected here before the native call sees it.
        if (dwFlags.HasFlag(AcquirePrivateKeyFlags.CRYPT_ACQUIRE_WINDOW_HANDLE_FLAG))
        {
            if (hWnd == IntPtr.Zero)
            {
                throw new ArgumentException("if CRYPT_ACQUIRE_WINDOW_HANDLE_FLAG is set hWND must not be zero");
            }

            pvParameters = hWnd;
        }

        if (!Crypt32Dll.CryptAcquireCertificatePrivateKey(pCertContext, dwFlags, pvParameters, out var phCryptProvOrNCryptKey, out var dwKeySpec, out var pfCallerFreeProvOrNCryptKey))
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        // CryptAcquireCertificatePrivateKey reports a CNG key by setting the key spec to
        // CERT_NCRYPT_KEY_SPEC (0xFFFFFFFF), so this value decides whether the returned handle is
        // an NCRYPT_KEY_HANDLE or an HCRYPTPROV. Wrapping it in the wrong safe handle type would
        // release it through the wrong API.
        if (dwKeySpec == uint.MaxValue)
        {
            // The caller-free flag travels with the handle, so the handle only releases the key
            // when the native call handed over ownership.
            result = new CryptoServiceProviderOrCngKeyHandle(new SafeCngKeyHandle(phCryptProvOrNCryptKey, pfCallerFreeProvOrNCryptKey), hWnd);
        }
        else
        {
            // Any other key spec means a legacy CSP provider handle, which is released with
            // CryptReleaseContext and no flags.
            result = new CryptoServiceProviderOrCngKeyHandle(new SafeCspProviderHandle(phCryptProvOrNCryptKey, pfCallerFreeProvOrNCryptKey, ReleaseContextFlags.None), hWnd);
        }

        return result;
    }

    /// <summary>
    /// Gets max size of container names
    /// </summary>
    /// <param name="hProvider"></param>
    /// <returns></returns>
    private static uint GetMaxContainerNameSize(SafeCspProviderHandle hProvider)
    {
        // The size reported for PP_ENUMCONTAINERS with CRYPT_FIRST is the maximum over all
        // container names, not the length of the first name.
        return GetRawProvParamSize(hProvider, ProvParam.PP_ENUMCONTAINERS, GetProvParamFlags.CRYPT_FIRST);
    }

    /// <summary>
    /// Enumerates all containers
    /// </summary>
    /// <param name="hProvider"></param>
    /// <returns></returns>
    public static List<String> EnumContainers(SafeCspProviderHandle hProvider)
    {
        var list = new List<string>();
        // With CRYPT_FIRST and no buffer, the provider returns the largest container name length.
        // One buffer of that size therefore fits every name in the enumeration.
        uint maxSize = GetMaxContainerNameSize(hProvider);
        uint bufferSize = maxSize;

        using var safeDataHandle = SafeHGlobalMemoryHandle.AllocHGlobal(bufferSize);

        // CRYPT_FIRST restarts the provider's internal enumeration cursor. Later calls must use
        // CRYPT_NEXT on the same handle.
        var success = EvalSuccess(Advapi32Dll.CryptGetProvParam(hProvider, ProvParam.PP_ENUMCONTAINERS, safeDataHandle, ref bufferSize, GetProvParamFlags.CRYPT_FIRST));

        // An empty key set gives ERROR_NO_MORE_ITEMS on the first call and returns an empty list.
        // Any other error throws, and the names read so far are dropped.
        while (success != Define.ERROR_NO_MORE_ITEMS)
        {
            if (success != Define.ERROR_SUCCESS)
            {
                throw new CalvaNorCryptographicException(success);
            }

            list.Add(safeDataHandle.ReadStringAnsi());
            // The size is in/out and gets shrunk to the length of the last name, so it has to be
            // reset before every CRYPT_NEXT call. Otherwise a longer following name would fail
            // with ERROR_MORE_DATA.
            bufferSize = maxSize;
            success = EvalSuccess(Advapi32Dll.CryptGetProvParam(hProvider, ProvParam.PP_ENUMCONTAINERS, safeDataHandle, ref bufferSize, GetProvParamFlags.CRYPT_NEXT));
        }

        return list;
    }

    /// <summary>
    /// Gets container name
    /// </summary>
    /// <param name="hProvider"></param>
    /// <returns></returns>
    public static string GetContainerName(SafeCspProviderHandle hProvider)
    {
        // PP_CONTAINER and PP_UNIQUE_CONTAINER are returned as null-terminated ANSI strings, not
        // wide strings, unlike the provider names.
        return GetAnsiStringProvParam(hProvider, ProvParam.PP_CONTAINER, GetProvParamFlags.None);
    }

    /// <summary>
    /// Gets unique container name
    /// </summary>
    /// <param name="hProvider"></param>
    /// <returns></returns>
    public static string GetUniqueContainerName(SafeCspProviderHandle hProvider)
    {
        return GetAnsiStringProvParam(hProvider, ProvParam.PP_UNIQUE_CONTAINER, GetProvParamFlags.None);
    }

    /// <summary>
    /// Gets ProviderImplementation flags
    /// </summary>
    /// <param name="hProvider"></param>
    /// <returns></returns>
    public static ProviderImplementation GetImplementionFlags(SafeCspProviderHandle hProvider)
    {
        var flags = GetDWORDProvParam(hProvider, ProvParam.PP_IMPTYPE, GetProvParamFlags.None);

        return (ProviderImplementation)flags;
    }

    /// <summary>
    /// Gets Userkey by given type
    /// </summary>
    /// <param name="hProvider"></param>
    /// <param name="dwKeySpec"></param>
    /// <returns></returns>
    public static SafeCspUserKeyHandle GetUserKey(SafeCspProviderHandle hProvider, KeyNumber dwKeySpec)
    {
        if (!Advapi32Dll.CryptGetUserKey(hProvider, dwKeySpec, out var phUserKey))
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        return phUserKey;
    }

    /// <summary>
    /// Gets algo type of key
    /// </summary>
    /// <param name="hKey"></param>
    /// <returns></returns>
    public static AlgId GetUserKeyAlgId(SafeCspUserKeyHandle hKey)
    {
        return (AlgId)GetDWORDKeyParam(hKey, KeyParam.KP_ALGID, GetKeyParamFlags.None);
    }

    /// <summary>
    /// Gets length of key
    /// </summary>
    /// <param name="hKey"></param>
    /// <returns></returns>
    public static uint GetUserKeyLength(SafeCspUserKeyHandle hKey)
    {
        return GetDWORDKeyParam(hKey, KeyParam.KP_KEYLEN, GetKeyParamFlags.None);
    }

    /// <summary>
    /// Gets key algorithm type
    /// </summary>
    /// <param name="hKey"></param>
    /// <returns></returns>
    public static KeyAlgorithm GetUserKeyAlgorithm(SafeCspUserKeyHandle hKey)
    {
        var algId = GetUserKeyAlgId(hKey);

        // Only the two RSA algorithm ids map to RSA. Any other id, including DSA or DH keys, is
        // reported as Unknown rather than failing.
        if (algId == AlgId.CALG_RSA_SIGN || algId == AlgId.CALG_RSA_KEYX)
        {
            return KeyAlgorithm.RSA;
        }

        return KeyAlgorithm.Unknown;
    }

    /// <summary>
    /// Gets certificate embedded in key param
    /// </summary>
    /// <param name="hKey"></param>
    /// <returns></returns>
    public static X509Certificate2 GetUserKeyCertificate(SafeCspUserKeyHandle hKey)
    {
        // KP_CERTIFICATE holds DER-encoded certificate bytes. A key without an embedded
        // certificate makes the size probe throw before loading.
        return X509CertificateLoader.LoadCertificate(GetBLOBKeyParam(hKey, KeyParam.KP_CERTIFICATE, GetKeyParamFlags.None));
    }

    #region GetKeyParam

    /// <summary>
    /// Gets the size of raw key param
    /// </summary>
    /// <param name="hKey"></param>
    /// <param name="dwKeyParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static uint GetRawKeyParamSize(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags)
    {
        uint pdwDataLen = 0;

        if (!Advapi32Dll.CryptGetKeyParam(hKey, dwKeyParam, SafeHGlobalMemoryHandle.Zero, ref pdwDataLen, dwFlags))
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        return pdwDataLen;
    }

    /// <summary>
    /// Gets a rax key param
    /// </summary>
    /// <param name="hKey"></param>
    /// <param name="dwKeyParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static SafeHGlobalMemoryHandle GetRawKeyParam(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags)
    {
        uint pdwDataLen = GetRawKeyParamSize(hKey, dwKeyParam, dwFlags);

        return GetRawKeyParam(hKey, dwKeyParam, dwFlags, pdwDataLen);
    }

    private static SafeHGlobalMemoryHandle GetRawKeyParam(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags, uint pdwDataLen)
    {
        var safe = SafeHGlobalMemoryHandle.AllocHGlobal(pdwDataLen);

        if (!Advapi32Dll.CryptGetKeyParam(hKey, dwKeyParam, safe, ref pdwDataLen, dwFlags))
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        // Size is trimmed to the bytes actually written, so ReadBytes does not return trailing
        // padding.
        safe.Size = pdwDataLen;

        return safe;
    }

    /// <summary>
    /// Gets a DWORD key param
    /// </summary>
    /// <param name="hKey"></param>
    /// <param name="dwKeyParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static uint GetDWORDKeyParam(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags)
    {
        // Same fixed 4-byte read as for provider params. It is used for KP_ALGID and KP_KEYLEN.
        using var safe = GetRawKeyParam(hKey, dwKeyParam, dwFlags, 4);

        return safe.ReadUInt32();
    }

    /// <summary>
    /// Gets a BLOB key param
    /// </summary>
    /// <param name="hKey"></param>
    /// <param name="dwKeyParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static byte[] GetBLOBKeyParam(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags)
    {
        using var safe = GetRawKeyParam(hKey, dwKeyParam, dwFlags);

        return safe.ReadBytes();
    }

    /// <summary>
    /// Gets ANSI string key param
    /// </summary>
    /// <param name="hKey"></param>
    /// <param name="dwKeyParam"></param>
    /// <param name="dwFlags"></param>
    /// <returns></returns>
    private static string GetAnsiStringKeyParam(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags)
    {
        using var safe = GetRawKeyParam(hKey, dwKeyParam, dwFlags);

        return safe.ReadStringAnsi();
    }

    #endregion GetKeyParam

    #endregion Keys
}
