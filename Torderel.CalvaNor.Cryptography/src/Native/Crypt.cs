namespace Torderel.CalvaNor.Cryptography.Native
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using Torderel.CalvaNor.Cryptography.Native.Advapi32;
    using Torderel.CalvaNor.Cryptography.Native.Crypt32;
    using SafeHGlobalMemoryHandle = Torderel.CalvaNor.Foundation.System.Native.SafeHGlobalMemoryHandle;

    /// <summary>
    /// Managed wrapper around the CryptoAPI functions of Advapi32.dll and Crypt32.dll.
    /// Manifests a pure crypt api by wrapping standard c functions in a more comfortable manner.
    /// </summary>
    internal class Crypt
    {
        /// <summary>
        /// Key spec returned by CryptAcquireCertificatePrivateKey when the handle is an NCrypt key handle.
        /// </summary>
        private const uint CERT_NCRYPT_KEY_SPEC = (uint)Define.CERT_NCRYPT_KEY_SPEC;

        /// <summary>
        /// Check given boolean value and deceide is it is a success or error by default.
        /// </summary>
        private static Define EvalSuccess(bool success)
        {
            // Turns the BOOL result into an error code, so loops can compare against
            // ERROR_NO_MORE_ITEMS instead of throwing.
            if (!success)
            {
                // GetLastWin32Error must be read right after the P/Invoke call, before any other
                // native call can overwrite it.
                return (Define)Marshal.GetLastWin32Error();
            }

            return Define.ERROR_SUCCESS;
        }

        /// <summary>
        /// Calling CryptGetProvParam with a null buffer only reports the required byte count. Any
        /// failure, including an unsupported parameter, throws here.
        /// The value is read again in a second call, so a size that grows in between makes that
        /// second call fail.
        /// </summary>
        private static uint GetRawProvParamSize(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags)
        {
            uint pdwDataLen = 0;
            if (!Advapi32Dll.CryptGetProvParam(hProvider, dwProvParam, SafeHGlobalMemoryHandle.Zero, ref pdwDataLen, dwFlags))
            {
                throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
            }

            return pdwDataLen;
        }

        /// <summary>
        /// Gets a raw prov param
        /// </summary>
        private static SafeHGlobalMemoryHandle GetRawProvParam(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags)
        {
            uint pdwDataLen = GetRawProvParamSize(hProvider, dwProvParam, dwFlags);
            return GetRawProvParam(hProvider, dwProvParam, dwFlags, pdwDataLen);
        }

        /// <summary>
        /// pdwDataLen is the buffer size on input. After the call, Size is set to the length
        /// actually written, which may be smaller, so later reads see only the valid bytes.
        /// The handle is returned to the caller, who owns and disposes it. If the native call
        /// fails, the exception leaves this allocation to the handle's finalizer.
        /// </summary>
        private static SafeHGlobalMemoryHandle GetRawProvParam(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags, uint pdwDataLen)
        {
            SafeHGlobalMemoryHandle safeHandle = SafeHGlobalMemoryHandle.AllocHGlobal(pdwDataLen);
            if (!Advapi32Dll.CryptGetProvParam(hProvider, dwProvParam, safeHandle, ref pdwDataLen, dwFlags))
            {
                throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
            }

            safeHandle.Size = pdwDataLen;
            return safeHandle;
        }

        /// <summary>
        /// A DWORD parameter always occupies 4 bytes, so the size query round trip is skipped.
        /// A parameter longer than 4 bytes makes the native call fail and throws.
        /// </summary>
        private static uint GetDWORDProvParam(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags)
        {
            // DWORD
            using (SafeHGlobalMemoryHandle result = GetRawProvParam(hProvider, dwProvParam, dwFlags, 4))
            {
                return result.ReadUInt32();
            }
        }

        /// <summary>
        /// Gets a BLOB prov param
        /// </summary>
        private static byte[] GetBLOBProvParam(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags)
        {
            using var lease = GetRawProvParam(hProvider, dwProvParam, dwFlags);
            return lease.ReadBytes();
        }

        /// <summary>
        /// Gets ANSI string prov param
        /// </summary>
        private static string GetAnsiStringProvParam(SafeCspProviderHandle hProvider, ProvParam dwProvParam, GetProvParamFlags dwFlags)
        {
            using var lease = GetRawProvParam(hProvider, dwProvParam, dwFlags);
            return lease.ReadStringAnsi();
        }

        /// <summary>
        /// Calling CryptGetKeyParam with a null buffer only reports the required byte count. Any
        /// failure throws here.
        /// </summary>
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
        /// Gets a raw key param
        /// </summary>
        private static SafeHGlobalMemoryHandle GetRawKeyParam(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags)
        {
            uint pdwDataLen = GetRawKeyParamSize(hKey, dwKeyParam, dwFlags);
            return GetRawKeyParam(hKey, dwKeyParam, dwFlags, pdwDataLen);
        }

        private static SafeHGlobalMemoryHandle GetRawKeyParam(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags, uint pdwDataLen)
        {
            SafeHGlobalMemoryHandle safeHandle = SafeHGlobalMemoryHandle.AllocHGlobal(pdwDataLen);
            if (!Advapi32Dll.CryptGetKeyParam(hKey, dwKeyParam, safeHandle, ref pdwDataLen, dwFlags))
            {
                throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
            }

            // Size is trimmed to the bytes actually written, so ReadBytes does not return trailing
            // padding.
            safeHandle.Size = pdwDataLen;
            return safeHandle;
        }

        /// <summary>
        /// A DWORD parameter always occupies 4 bytes, so the size query round trip is skipped.
        /// It is used for KP_ALGID and KP_KEYLEN.
        /// </summary>
        private static uint GetDWORDKeyParam(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags)
        {
            // DWORD
            using (SafeHGlobalMemoryHandle result = GetRawKeyParam(hKey, dwKeyParam, dwFlags, 4))
            {
                return result.ReadUInt32();
            }
        }

        /// <summary>
        /// Gets a BLOB key param
        /// </summary>
        private static byte[] GetBLOBKeyParam(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags)
        {
            using var lease = GetRawKeyParam(hKey, dwKeyParam, dwFlags);
            return lease.ReadBytes();
        }

        /// <summary>
        /// Gets ANSI string key param
        /// </summary>
        private static string GetAnsiStringKeyParam(SafeCspUserKeyHandle hKey, KeyParam dwKeyParam, GetKeyParamFlags dwFlags)
        {
            using var lease = GetRawKeyParam(hKey, dwKeyParam, dwFlags);
            return lease.ReadStringAnsi();
        }


        /// <summary>
        /// Returns the providers in the order the system enumerates them. Each entry holds the
        /// provider name and its type.
        /// </summary>
        public static List<CryptoServiceProvider> EnumProviders()
        {
            List<CryptoServiceProvider> list = new List<CryptoServiceProvider>();

            uint index = 0;

            Define e;

            uint bufferSize = 0;
            // Each provider is fetched twice: first with a null buffer to learn the name size,
            // then again into a buffer of that size. The index only advances after a successful
            // second call, so stopping on ERROR_NO_MORE_ITEMS from the size query ends the loop
            // cleanly.
            while ((e = EvalSuccess(Advapi32Dll.CryptEnumProvidersW(index, IntPtr.Zero, EnumProvidersFlags.None, out var pdwType, SafeHGlobalMemoryHandle.Zero, ref bufferSize))) != Define.ERROR_NO_MORE_ITEMS)
            {
                if (e != Define.ERROR_SUCCESS)
                {
                    throw new CalvaNorCryptographicException(e);
                }

                // The buffer is sized in bytes from the first pass, which already counts the
                // terminating wide null that ReadStringUni needs.
                using (SafeHGlobalMemoryHandle safeProviderNameHandle = SafeHGlobalMemoryHandle.AllocHGlobal(bufferSize))
                {
                    e = EvalSuccess(Advapi32Dll.CryptEnumProvidersW(index, IntPtr.Zero, EnumProvidersFlags.None, out pdwType, safeProviderNameHandle, ref bufferSize));
                    if (e != Define.ERROR_SUCCESS)
                    {
                        // The second call can also report ERROR_NO_MORE_ITEMS if the provider list
                        // shrinks between the two calls. That case is treated as the normal end of
                        // the list, not as an error.
                        if (e == Define.ERROR_NO_MORE_ITEMS)
                        {
                            break;
                        }

                        throw new CalvaNorCryptographicException(e);
                    }

                    list.Add(new CryptoServiceProvider(safeProviderNameHandle.ReadStringUni(), pdwType));
                }

                // The index advances only after a successful read, so a failure never skips a
                // provider silently; it throws instead.
                index++;
            }

            return list;
        }

        /// <summary>
        /// Flags combine independently. For example, SilentMode.On with the Machine context yields
        /// CRYPT_SILENT | CRYPT_MACHINE_KEYSET, and neither option yields None.
        /// </summary>
        public static AcquireContextFlags GetAcquireContextFlags(SilentMode silentMode, CryptographicContext cryptographicContext)
        {
            AcquireContextFlags flags = AcquireContextFlags.None;
            // CRYPT_SILENT forbids any provider UI, so operations that need user input fail
            // instead of prompting.
            if (SilentMode.On == silentMode)
            {
                flags |= AcquireContextFlags.CRYPT_SILENT;
            }

            if (CryptographicContext.Machine == cryptographicContext)
            {
                // Selects the machine key set instead of the current user's. Container names are
                // looked up in that scope only.
                flags |= AcquireContextFlags.CRYPT_MACHINE_KEYSET;
            }

            return flags;
        }

        /// <summary>
        /// A null containerName selects the provider's default container, and a null providerName
        /// selects the default provider for the type. On failure this throws instead of returning
        /// an invalid handle.
        /// </summary>
        public static SafeCspProviderHandle AcquireContext(string? containerName, string? providerName, ProviderType providerType, AcquireContextFlags flags)
        {
            if (!Advapi32Dll.CryptAcquireContextW(out SafeCspProviderHandle phProv, containerName, providerName, providerType, flags))
            {
                throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
            }

            return phProv;
        }

        public static CryptoServiceProviderOrCngKeyHandle AcquireCertificatePrivateKey(IntPtr pCertContext, AcquirePrivateKeyFlags dwFlags)
        {
            return AcquireCertificatePrivateKey(pCertContext, dwFlags, IntPtr.Zero);
        }

        public static CryptoServiceProviderOrCngKeyHandle AcquireCertificatePrivateKey(IntPtr pCertContext, AcquirePrivateKeyFlags dwFlags, IntPtr hWnd)
        {
            CryptoServiceProviderOrCngKeyHandle result;

            IntPtr pvParameters = IntPtr.Zero;
            // With CRYPT_ACQUIRE_WINDOW_HANDLE_FLAG, pvParameters carries the address of the parent
            // window for any provider UI. A zero window is rejected here before reaching native
            // code. Without the flag, hWnd is ignored for the native call but is still stored in
            // the result.
            using var hWndAddress = SafeHGlobalMemoryHandle.AllocHGlobal((uint) IntPtr.Size);
            Marshal.WriteIntPtr(hWndAddress.DangerousGetHandle(), hWnd);
            if (dwFlags.HasFlag(AcquirePrivateKeyFlags.CRYPT_ACQUIRE_WINDOW_HANDLE_FLAG))
            {
                if (hWnd == IntPtr.Zero)
                {
                    throw new ArgumentException("if CRYPT_ACQUIRE_WINDOW_HANDLE_FLAG is set hWND must not be zero");
                }

                pvParameters = hWndAddress.DangerousGetHandle();
            }

            if (!Crypt32Dll.CryptAcquireCertificatePrivateKey(pCertContext, dwFlags, pvParameters, out IntPtr phCryptProvOrNCryptKey, out uint pdwKeySpec, out bool pfCallerFreeProvOrNCryptKey))
            {
                throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
            }

            // A key spec of 0xFFFFFFFF means the returned value is an NCrypt key handle, not a CSP
            // provider handle. It must be wrapped as a CNG key, because freeing it with the CSP
            // release call would use the wrong API.
            if (pdwKeySpec == CERT_NCRYPT_KEY_SPEC)
            {
                // The caller-free flag is passed through, so the wrapper only releases the handle
                // when CryptoAPI says the caller owns it. Otherwise the handle belongs to the
                // certificate context.
                result = new CryptoServiceProviderOrCngKeyHandle(new Torderel.CalvaNor.Cryptography.Native.NCryptApi.SafeCngKeyHandle(phCryptProvOrNCryptKey, pfCallerFreeProvOrNCryptKey), hWnd);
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
        private static uint GetMaxContainerNameSize(SafeCspProviderHandle hProvider)
        {
            // The size reported for PP_ENUMCONTAINERS with CRYPT_FIRST is the maximum over all
            // container names, not the length of the first name.
            return GetRawProvParamSize(hProvider, ProvParam.PP_ENUMCONTAINERS, GetProvParamFlags.CRYPT_FIRST);
        }

        /// <summary>
        /// Enumerates all containers
        /// </summary>
        public static List<string> EnumContainers(SafeCspProviderHandle hProvider)
        {
            List<string> list = new List<string>();

            // Querying PP_ENUMCONTAINERS with CRYPT_FIRST and no buffer returns the largest
            // container name size. One buffer of that size is then reused for every container.
            uint maxContainerNameSize = GetMaxContainerNameSize(hProvider);
            uint dataLen = maxContainerNameSize;

            using var handle = SafeHGlobalMemoryHandle.AllocHGlobal(maxContainerNameSize);

            // The first call uses CRYPT_FIRST and later calls use CRYPT_NEXT. ERROR_NO_MORE_ITEMS
            // ends the loop, so a provider with no containers returns an empty list.
            // CRYPT_FIRST restarts the provider's internal enumeration cursor. Later calls must use
            // CRYPT_NEXT on the same handle.
            // Any other error throws, and the names read so far are dropped.
            for (Define e = EvalSuccess(Advapi32Dll.CryptGetProvParam(hProvider, ProvParam.PP_ENUMCONTAINERS, handle, ref dataLen, GetProvParamFlags.CRYPT_FIRST));
                e != Define.ERROR_NO_MORE_ITEMS;
                e = EvalSuccess(Advapi32Dll.CryptGetProvParam(hProvider, ProvParam.PP_ENUMCONTAINERS, handle, ref dataLen, GetProvParamFlags.CRYPT_NEXT)))
            {
                if (e != Define.ERROR_SUCCESS)
                {
                    throw new CalvaNorCryptographicException(e);
                }

                list.Add(handle.ReadStringAnsi());
                // CryptGetProvParam overwrites dataLen with the length actually written, so it
                // must be reset to the full buffer size before the next CRYPT_NEXT call. Otherwise
                // a longer name after a shorter one would fail with a too-small buffer.
                dataLen = maxContainerNameSize;
            }

            return list;
        }

        /// <summary>
        /// Gets container name
        /// </summary>
        public static string GetContainerName(SafeCspProviderHandle hProvider)
        {
            // PP_CONTAINER and PP_UNIQUE_CONTAINER are returned as null-terminated ANSI strings, not
            // wide strings, unlike the provider names.
            return GetAnsiStringProvParam(hProvider, ProvParam.PP_CONTAINER, GetProvParamFlags.None);
        }

        /// <summary>
        /// Gets unique container name
        /// </summary>
        public static string GetUniqueContainerName(SafeCspProviderHandle hProvider)
        {
            return GetAnsiStringProvParam(hProvider, ProvParam.PP_UNIQUE_CONTAINER, GetProvParamFlags.None);
        }

        /// <summary>
        /// Gets ProviderImplementation flags
        /// </summary>
        public static ProviderImplementation GetImplementionFlags(SafeCspProviderHandle hProvider)
        {
            return (ProviderImplementation)GetDWORDProvParam(hProvider, ProvParam.PP_IMPTYPE, GetProvParamFlags.None);
        }

        /// <summary>
        /// Gets Userkey by given type
        /// </summary>
        public static SafeCspUserKeyHandle GetUserKey(SafeCspProviderHandle hProvider, KeyNumber dwKeySpec)
        {
            if (!Advapi32Dll.CryptGetUserKey(hProvider, dwKeySpec, out SafeCspUserKeyHandle handle))
            {
                throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
            }

            return handle;
        }

        /// <summary>
        /// Gets algo type of key
        /// </summary>
        public static AlgId GetUserKeyAlgId(SafeCspUserKeyHandle hKey)
        {
            return (AlgId)GetDWORDKeyParam(hKey, KeyParam.KP_ALGID, GetKeyParamFlags.None);
        }

        /// <summary>
        /// Gets length of key
        /// </summary>
        public static uint GetUserKeyLength(SafeCspUserKeyHandle hKey)
        {
            return GetDWORDKeyParam(hKey, KeyParam.KP_KEYLEN, GetKeyParamFlags.None);
        }

        /// <summary>
        /// Gets key algorithm type
        /// Algorithm ids without a mapping here, including symmetric ones, map to Unknown instead
        /// of throwing.
        /// </summary>
        public static KeyAlgorithm GetUserKeyAlgorithm(SafeCspUserKeyHandle hKey)
        {
            return GetUserKeyAlgId(hKey) switch
            {
                AlgId.CALG_RSA_SIGN or AlgId.CALG_RSA_KEYX => KeyAlgorithm.Rsa,
                AlgId.CALG_DSS_SIGN => KeyAlgorithm.Dsa,
                AlgId.CALG_ECDSA => KeyAlgorithm.EcDsa,
                AlgId.CALG_ECDH or AlgId.CALG_ECDH_EPHEM => KeyAlgorithm.EcDiffieHellman,
                _ => KeyAlgorithm.Unknown,
            };
        }

        /// <summary>
        /// Gets certificate embedded in key param
        /// KP_CERTIFICATE returns the certificate stored with the key as an encoded blob. If the
        /// key has no certificate, the parameter query fails and throws.
        /// </summary>
        public static X509Certificate2 GetUserKeyCertificate(SafeCspUserKeyHandle hKey)
        {
            return X509CertificateLoader.LoadCertificate(GetBLOBKeyParam(hKey, KeyParam.KP_CERTIFICATE, GetKeyParamFlags.None));
        }
    }
}
