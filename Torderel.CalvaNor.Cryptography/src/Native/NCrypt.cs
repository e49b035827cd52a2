using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography.Native.NCryptApi;
using Torderel.CalvaNor.Foundation.System.Native;
using Microsoft.Win32.SafeHandles;

namespace Torderel.CalvaNor.Cryptography.Native;

/// <summary>
/// Static wrappers over NCrypt calls. Any status other than ERROR_SUCCESS is thrown as
/// CalvaNorCryptographicException carrying the raw status code.
/// Callers never receive a partly filled result.
/// </summary>
internal class NCrypt
{
    /// <summary>
    /// This is the first half of a two-call pattern. A zero buffer with length 0 makes
    /// NCryptGetProperty only write the needed byte count into propertySize.
    /// A missing property already fails here, before anything is allocated.
    /// </summary>
    private static uint GetRawPropertySize(SafeCngObjectHandle hObject, string propertyName, GetPropertyFlags dwFlags)
    {
        var propertySize = 0u;
        var status = NCryptDll.NCryptGetProperty(
          hObject,
          propertyName,
          SafeHGlobalMemoryHandle.Zero,
          0,
          ref propertySize,
          dwFlags);
        if (status != SECURITY_STATUS.ERROR_SUCCESS)
        {
            throw new CalvaNorCryptographicException((int)status);
        }

        return propertySize;
    }

    private static SafeHGlobalMemoryHandle GetRawProperty(SafeCngObjectHandle hObject, string propertyName,
                                                          GetPropertyFlags dwFlags)
    {
        // The size is queried first so that variable-length properties such as strings and blobs
        // fit the buffer.
        var propertySize = GetRawPropertySize(hObject, propertyName, dwFlags);
        return GetRawProperty(hObject, propertyName, dwFlags, propertySize);
    }

    /// <summary>
    /// The caller owns the returned buffer and must dispose it.
    /// propertySize gives the bytes to allocate, and the native call rewrites it with the bytes
    /// written.
    /// </summary>
    private static SafeHGlobalMemoryHandle GetRawProperty(SafeCngObjectHandle hObject, string propertyName,
                                                          GetPropertyFlags dwFlags,
                                                          uint propertySize)
    {
        var dataBuffer = SafeHGlobalMemoryHandle.AllocHGlobal(propertySize);
        var status = NCryptDll.NCryptGetProperty(
          hObject,
          propertyName,
          dataBuffer,
          dataBuffer.AllocatedSize,
          ref propertySize,
          dwFlags);
        if (status != SECURITY_STATUS.ERROR_SUCCESS)
        {
            throw new CalvaNorCryptographicException((int)status);
        }

        return dataBuffer;
    }

    /// <summary>
    /// A DWORD property always has 4 bytes, so the size query is skipped and a 4-byte buffer is
    /// passed directly.
    /// </summary>
    private static uint GetDWORDProperty(SafeCngObjectHandle hObject, string propertyName, GetPropertyFlags dwFlags)
    {
        using var safeHGlobalMemoryHandle = GetRawProperty(hObject, propertyName, dwFlags, sizeof(uint));
        return safeHGlobalMemoryHandle.ReadUInt32();
    }

    private static byte[] GetBLOBProperty(SafeCngObjectHandle hObject, string propertyName, GetPropertyFlags dwFlags)
    {
        // The bytes are copied into a managed array before the using disposes the native buffer.
        using var safeHGlobalMemoryHandle = GetRawProperty(hObject, propertyName, dwFlags);
        return safeHGlobalMemoryHandle.ReadBytes();
    }

    private static string GetUnicodeStringProperty(SafeCngObjectHandle hObject, string propertyName,
                                                   GetPropertyFlags dwFlags)
    {
        using var safeHGlobalMemoryHandle = GetRawProperty(hObject, propertyName, dwFlags);
        return safeHGlobalMemoryHandle.ReadStringUni();
    }

    /// <summary>
    /// Determines the flags for opening a CNG key storage provider (KSP) implementation.
    /// The context adds no flag here. It is only validated, so any value other than User or Machine
    /// throws ArgumentException.
    /// </summary>
    /// <param name="silentMode">https://docs.microsoft.com/en-us/windows/win32/api/ncrypt/nf-ncrypt-ncryptopenstorageprovider#remarks</param>
    public static OpenStorageProviderFlags GetOpenStorageProviderFlags(SilentMode silentMode,
                                                                       CryptographicContext cryptographicContext)
    {
        var openStorageProviderFlags = OpenStorageProviderFlags.None;

        if (silentMode == SilentMode.On)
        {
            openStorageProviderFlags |= OpenStorageProviderFlags.NCRYPT_SILENT_FLAG;
        }

        if (cryptographicContext != CryptographicContext.User &&
            cryptographicContext != CryptographicContext.Machine)
        {
            throw new ArgumentException(
              $"invalid value for {(nameof(CryptographicContext))}: {cryptographicContext}");
        }

        return openStorageProviderFlags;
    }

    /// <summary>
    /// Queries the storage provider for a list of all the providers installed.
    /// Lists all storage providers without UI. The result is empty when the count is 0.
    /// </summary>
    public static List<CngProvider> EnumStorageProviders()
    {
        var providers = new List<CngProvider>();

        var status = NCryptDll
       .NCryptEnumStorageProviders(
          out var pdwProviderCount,
          out var ppTextProviderNameList,
          EnumCngProvidersFlags.NCRYPT_SILENT_FLAG);
        // The using wraps the status check so that a buffer returned alongside a failure status is
        // still freed.
        using (ppTextProviderNameList)
        {
            if (status != SECURITY_STATUS.ERROR_SUCCESS)
            {
                throw new CalvaNorCryptographicException((int)status);
            }


            // The count returned by the native call decides how many entries are read from the
            // list.
            var marshaledProviderNames = ppTextProviderNameList.GetProviderList(pdwProviderCount);

            foreach (var marshaledProviderName in marshaledProviderNames)
            {
                providers.Add(new CngProvider(marshaledProviderName.pszName));
            }

            return providers;
        }
    }

    /// <summary>
    /// Open a handle to a CNG key storage provider (KSP) implementation.
    /// The caller owns the returned handle; disposing it calls NCryptFreeObject.
    /// </summary>
    public static SafeCngProviderHandle OpenProvider(string name,
                                                     OpenStorageProviderFlags openStorageProviderFlags)
    {
        var status = NCryptDll.NCryptOpenStorageProvider(out var hProvider, name,
                                                         openStorageProviderFlags);
        if (status != SECURITY_STATUS.ERROR_SUCCESS)
        {
            throw new CalvaNorCryptographicException((int)status);
        }

        return hProvider;
    }

    /// <summary>
    ///     See https://learn.microsoft.com/en-us/windows/win32/seccng/key-storage-property-identifiers
    ///     Impl Type = 0x0000000b
    /// </summary>
    public static ProviderImplementation GetImplementationFlags(SafeCngProviderHandle hProvider)
    {
        // The silent flag makes property reads fail instead of prompting the user. The property
        // name string must match the native identifier exactly.
        // The raw value is cast straight to ProviderImplementation, so set bits without a named
        // member are kept.
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        return (ProviderImplementation)GetDWORDProperty(hProvider, "Impl Type", dwFlags);
    }

    /// <inheritdoc cref="GetImplementationFlags(Torderel.CalvaNor.Cryptography.Native.NCryptApi.SafeCngProviderHandle)" />
    /// <remarks>
    /// The wrapper is created with ownsHandle false, so it never frees the handle. hProvider
    /// stays the owner and must remain open until the call returns. The other overloads for
    /// platform handles follow the same rule.
    /// </remarks>
    public static ProviderImplementation GetImplementationFlags(SafeNCryptProviderHandle hProvider) =>
        GetImplementationFlags(new SafeCngProviderHandle(hProvider.DangerousGetHandle(), false));

    /// <summary>
    /// Machine context adds NCRYPT_MACHINE_KEY_FLAG. User context adds nothing. Other values throw
    /// ArgumentException.
    /// </summary>
    /// <param name="silentMode">https://docs.microsoft.com/en-us/windows/win32/api/ncrypt/nf-ncrypt-ncryptopenkey#remarks</param>
    public static OpenKeyFlags GetOpenKeyFlags(SilentMode silentMode,
                                               CryptographicContext cryptographicContext)
    {
        var openKeyFlags = OpenKeyFlags.None;

        if (silentMode == SilentMode.On)
        {
            openKeyFlags |= OpenKeyFlags.NCRYPT_SILENT_FLAG;
        }

        switch (cryptographicContext)
        {
            case CryptographicContext.User:
                break;

            case CryptographicContext.Machine:
                openKeyFlags |= OpenKeyFlags.NCRYPT_MACHINE_KEY_FLAG;
                break;

            default:
                throw new ArgumentException(
                  $"invalid value for {nameof(CryptographicContext)}: {cryptographicContext}");
        }

        return openKeyFlags;
    }

    /// <summary>
    /// Retrieves the key's metadata - name, algorithm association, and the security descriptor.
    /// Repeats NCryptEnumKeys until NTE_NO_MORE_ITEMS. enumState carries the position between
    /// calls, so it must be passed by ref and kept across iterations.
    /// </summary>
    /// <exception cref="CalvaNorCryptographicException">Global error codes</exception>
    /// <exception cref="CalvaNorCryptographicException">NCrypt error codes</exception>
    public static List<NCryptKeyName> EnumKeys(SafeCngProviderHandle safeCngProviderHandle,
                                               CryptographicContext cryptographicContext)
    {
        var validKeys = new List<NCryptKeyName>();
        var status = SECURITY_STATUS.ERROR_SUCCESS;
        SafeCngKeyNameHandle? nCryptKeyName;

        var enumState = SafeCngEnumState.Zero;
        var enumFlags = EnumCngKeysFlags.Silent;

        // Without the machine key flag the user's store is enumerated.
        if (cryptographicContext == CryptographicContext.Machine)
        {
            enumFlags |= EnumCngKeysFlags.MachineKey;
        }

        try
        {
            // An empty store returns NTE_NO_MORE_ITEMS on the first call, and an empty list is
            // returned.
            while (SECURITY_STATUS.NTE_NO_MORE_ITEMS !=
                   (status = NCryptDll.NCryptEnumKeys(safeCngProviderHandle, null, out nCryptKeyName,
                                                      ref enumState, enumFlags)))
            {
                // Each key name buffer is freed after its entry is copied out, including when the
                // status is an error.
                using (nCryptKeyName)
                {
                    if (status != SECURITY_STATUS.ERROR_SUCCESS)
                    {
                        // if the provider does not support any keys, the status can be 
                        // -2146893813	Cannot find object or property.	int
                        // or is: -2146893811	Input buffer is too small. Specified byte count: '16'.	int
                        throw new CalvaNorCryptographicException((int)status);
                    }

                    // GetKeyName marshals the strings into managed memory, so the entry stays
                    // valid after the native buffer is freed.
                    validKeys.Add(nCryptKeyName.GetKeyName());
                }
            }
        }
        finally
        {
            // The enumeration state is freed even if an exception ends the loop early.
            // A state that was never set stays zero, and SafeHandle skips release for an invalid handle.
            enumState.Close();
        }

        return validKeys;
    }

    /// <summary>
    /// Opens a handle to an existing persisted key.
    /// The caller owns the returned key handle and must dispose it.
    /// </summary>
    /// <param name="safeCngProviderHandle">The handle to the CNG key storage provider (KSP).</param>
    /// <param name="keyName">A pointer to an unicode string that contains the name of the key to open.</param>
    /// <param name="legacyKeySpec">A KeyNumber enumeration (equivalent to a legacy AT_ value) that identifies the legacy key type.</param>
    /// <param name="openKeyFlags">The flags that modify the behavior of opening the key.</param>
    /// <exception cref="CalvaNorCryptographicException">Global error codes</exception>
    /// <exception cref="CalvaNorCryptographicException">NCrypt error codes</exception>
    public static SafeCngKeyHandle OpenCngKeyHandle(SafeCngProviderHandle safeCngProviderHandle,
                                                    string keyName,
                                                    KeyNumber legacyKeySpec,
                                                    OpenKeyFlags openKeyFlags)
    {
        var status = NCryptDll.NCryptOpenKey(safeCngProviderHandle, out SafeCngKeyHandle hKey, keyName,
                                             legacyKeySpec, openKeyFlags);

        if (status != SECURITY_STATUS.ERROR_SUCCESS)
        {
            throw new CalvaNorCryptographicException((int)status);
        }

        return hKey;
    }

    /// <summary>
    /// Opens a handle to an existing persisted key.
    /// This is the same native call as OpenCngKeyHandle, but it returns the framework handle type.
    /// The caller owns it.
    /// </summary>
    /// <param name="safeCngProviderHandle">The handle to the CNG key storage provider (KSP).</param>
    /// <param name="keyName">A pointer to an unicode string that contains the name of the key to open.</param>
    /// <param name="legacyKeySpec">A KeyNumber enumeration (equivalent to a legacy AT_ value) that identifies the legacy key type.</param>
    /// <param name="openKeyFlags">The flags that modify the behavior of opening the key.</param>
    public static SafeNCryptKeyHandle OpenNCryptKeyHandle(SafeCngProviderHandle safeCngProviderHandle,
                                                          string keyName,
                                                          KeyNumber legacyKeySpec,
                                                          OpenKeyFlags openKeyFlags)
    {
        var status = NCryptDll.NCryptOpenKey(safeCngProviderHandle, out SafeNCryptKeyHandle safeKeyHandle, keyName,
                                             legacyKeySpec, openKeyFlags);

        if (status != SECURITY_STATUS.ERROR_SUCCESS)
        {
            throw new CalvaNorCryptographicException((int)status);
        }

        return safeKeyHandle;
    }

    /// <summary>
    ///     See https://learn.microsoft.com/de-de/windows/win32/seccng/key-storage-property-identifiers
    ///     Key Type = 0x00000010: algorithm
    ///     Determines the key type.
    /// </summary>
    /// <param name="hKey">key handle</param>
    public static CngKeyType GetKeyType(NCryptApi.SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        // IsMachineKey reads the machine bit from this same property.
        return (CngKeyType)GetDWORDProperty(hKey, "Key Type", dwFlags);
    }

    /// <inheritdoc cref="GetKeyType(Torderel.CalvaNor.Cryptography.Native.NCryptApi.SafeCngKeyHandle)" />
    public static CngKeyType GetKeyType(SafeNCryptKeyHandle hKey) => GetKeyType(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));


    /// <summary>
    ///     See https://learn.microsoft.com/de-de/windows/win32/seccng/key-storage-property-identifiers
    ///     Length = 0x00000016 number of bits: DWORD
    /// </summary>
    public static uint GetKeyLength(SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        return GetDWORDProperty(hKey, "Length", dwFlags);
    }

    /// <inheritdoc cref="GetKeyLength(Torderel.CalvaNor.Cryptography.Native.NCryptApi.SafeCngKeyHandle)" />
    public static uint GetKeyLength(SafeNCryptKeyHandle hKey) => GetKeyLength(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));

    /// <summary>
    ///     See https://learn.microsoft.com/de-de/windows/win32/seccng/key-storage-property-identifiers
    ///     Key Usage = 0x00000018: algorithm
    /// </summary>
    public static CngKeyUsages GetKeyUsage(SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        return (CngKeyUsages)GetDWORDProperty(hKey, "Key Usage", dwFlags);
    }

    /// <inheritdoc cref="GetKeyUsage(Torderel.CalvaNor.Cryptography.Native.NCryptApi.SafeCngKeyHandle)" />
    public static CngKeyUsages GetKeyUsage(SafeNCryptKeyHandle hKey) => GetKeyUsage(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));

    /// <summary>
    /// Reads the Key Type property and tests only the NCRYPT_MACHINE_KEY_FLAG bit.
    /// Machine scope comes from the key's own "Key Type" property, not from the flags the key
    /// was opened with.
    /// </summary>
    public static bool IsMachineKey(SafeCngKeyHandle hKey)
    {
        var cngKeyType = GetKeyType(hKey);
        return cngKeyType.HasFlag(CngKeyType.NCRYPT_MACHINE_KEY_FLAG);
    }

    /// <inheritdoc cref="IsMachineKey(Torderel.CalvaNor.Cryptography.Native.NCryptApi.SafeCngKeyHandle)" />
    public static bool IsMachineKey(SafeNCryptKeyHandle hKey) => IsMachineKey(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));

    /// <summary>
    ///     See https://learn.microsoft.com/en-us/windows/win32/seccng/key-storage-property-identifiers
    ///     Algorithm Name = 0x0000000b: unicode string
    ///     Gets the key CNG algorithm.
    /// </summary>
    /// <param name="hKey">key handle</param>
    public static CngAlgorithm GetCngAlgorithm(SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        // The property name passed here is "Algorithm Name" (NCRYPT_ALGORITHM_PROPERTY), and the
        // native call must accept it exactly as written. An empty name makes the CngAlgorithm
        // constructor throw.
        return new CngAlgorithm(GetUnicodeStringProperty(hKey, "Algorithm Name", dwFlags));
    }

    /// <inheritdoc cref="GetCngAlgorithm(Torderel.CalvaNor.Cryptography.Native.NCryptApi.SafeCngKeyHandle)" />
    public static CngAlgorithm GetCngAlgorithm(SafeNCryptKeyHandle hKey) => GetCngAlgorithm(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));

    /// <summary>
    /// Maps a missing algorithm property to KeyAlgorithm.Unknown. Every other cryptographic error
    /// is rethrown unchanged.
    /// </summary>
    public static KeyAlgorithm GetKeyAlgorithm(SafeCngKeyHandle hKey)
    {
        try
        {
            var cngAlgorithm = GetCngAlgorithm(hKey);
            return cngAlgorithm.ToKeyAlgorithm();
        }
        catch (CryptographicException e)
        {
            if (e.ObjectOrPropertyNotFound())
            {
                // this happens e.g. with YUBIKEY
                return KeyAlgorithm.Unknown;
            }

            throw;
        }
    }

    /// <inheritdoc cref="GetKeyAlgorithm(Torderel.CalvaNor.Cryptography.Native.NCryptApi.SafeCngKeyHandle)" />
    public static KeyAlgorithm GetKeyAlgorithm(SafeNCryptKeyHandle hKey) => GetKeyAlgorithm(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));

    /// <summary>
    ///     See https://learn.microsoft.com/de-de/windows/win32/seccng/key-storage-property-identifiers
    ///     Name = NCRYPT_NAME_PROPERTY = 0x00000009 null-terminated Unicode
    ///     Gets the key name.
    /// </summary>
    public static string GetKeyName(NCryptApi.SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        return GetUnicodeStringProperty(hKey, "Name", dwFlags);
    }

    /// <inheritdoc cref="GetKeyName(Torderel.CalvaNor.Cryptography.Native.NCryptApi.SafeCngKeyHandle)" />
    public static string GetKeyName(SafeNCryptKeyHandle hKey) => GetKeyName(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));

    /// <summary>
    /// Gets the 'SmartCardKeyCertificate' key property and returns it as an X509Certificate2
    /// </summary>
    /// <param name="hKey">key handle</param>
    /// <returns>X509Certificate2</returns>
    public static X509Certificate2 GetKeyCertificate(SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        // The certificate blob is copied into managed bytes before the native buffer is disposed,
        // and then parsed.
        // A key without this property fails in the size query and throws
        // CalvaNorCryptographicException before any decoding starts.
        return X509CertificateLoader
          .LoadCertificate(GetBLOBProperty(hKey, "SmartCardKeyCertificate", dwFlags));
    }

    /// <inheritdoc cref="GetKeyCertificate(Torderel.CalvaNor.Cryptography.Native.NCryptApi.SafeCngKeyHandle)" />
    public static X509Certificate2 GetKeyCertificate(SafeNCryptKeyHandle hKey) => 
        GetKeyCertificate(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));
}
