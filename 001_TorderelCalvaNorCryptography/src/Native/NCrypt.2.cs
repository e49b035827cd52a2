using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography.Native.NCryptApi;
using Torderel.CalvaNor.Foundation.System.Native;
using Microsoft.Win32.SafeHandles;

namespace Torderel.CalvaNor.Cryptography.Native;

#region unsorted

/// <summary>
/// Static wrappers over NCrypt calls. Every status other than ERROR_SUCCESS becomes a
/// CalvaNorCryptographicException carrying the raw status code, so callers never receive a partly
/// filled result.
/// </summary>
internal class NCrypt
{
    #region private methods
    /// <summary>
    /// First half of the two-call property pattern: with no output buffer, NCryptGetProperty only
    /// reports how many bytes the value needs. A missing property already fails here, before
    /// anything is allocated.
    /// </summary>
    private static uint GetRawPropertySize(SafeCngObjectHandle hObject, string propertyName, GetPropertyFlags dwFlags)
    {
        uint propertySize = 0;

        SECURITY_STATUS securityStatus = NCryptDll.NCryptGetProperty(hObject, propertyName, SafeHGlobalMemoryHandle.Zero, 0, ref propertySize, dwFlags);
        if (SECURITY_STATUS.ERROR_SUCCESS != securityStatus)
        {
            throw new CalvaNorCryptographicException((int)securityStatus);
        }

        return propertySize;
    }

    private static SafeHGlobalMemoryHandle GetRawProperty(SafeCngObjectHandle hObject, string propertyName, GetPropertyFlags dwFlags)
    {
        uint propertySize = GetRawPropertySize(hObject, propertyName, dwFlags);
        return GetRawProperty(hObject, propertyName, dwFlags, propertySize);
    }

    /// <summary>
    /// propertySize gives the bytes to allocate, and the native call rewrites it with the bytes
    /// written. The caller owns the returned buffer and must dispose it.
    /// </summary>
    private static SafeHGlobalMemoryHandle GetRawProperty(SafeCngObjectHandle hObject, string propertyName, GetPropertyFlags dwFlags, uint propertySize)
    {
        SafeHGlobalMemoryHandle bufPropValue = SafeHGlobalMemoryHandle.AllocHGlobal(propertySize);
        SECURITY_STATUS securityStatus = NCryptDll.NCryptGetProperty(hObject, propertyName, bufPropValue, bufPropValue.AllocatedSize, ref propertySize, dwFlags);
        if (SECURITY_STATUS.ERROR_SUCCESS != securityStatus)
        {
            throw new CalvaNorCryptographicException((int)securityStatus);
        }

        return bufPropValue;
    }

    /// <summary>
    /// A DWORD property is always 4 bytes, so the size query is skipped and one native call is
    /// enough.
    /// </summary>
    private static uint GetDWORDProperty(SafeCngObjectHandle hObject, string propertyName, GetPropertyFlags dwFlags)
    {
        const int dwordSize = 4;
        using (var buf = GetRawProperty(hObject, propertyName, dwFlags, dwordSize))
        {
            return buf.ReadUInt32();
        }
    }

    private static byte[] GetBLOBProperty(SafeCngObjectHandle hObject, string propertyName, GetPropertyFlags dwFlags)
    {
        // The value is read out before the using declaration frees the native buffer.
        using var buf = GetRawProperty(hObject, propertyName, dwFlags);
        return buf.ReadBytes();
    }

    private static string GetUnicodeStringProperty(SafeCngObjectHandle hObject, string propertyName, GetPropertyFlags dwFlags)
    {
        using var buf = GetRawProperty(hObject, propertyName, dwFlags);
        return buf.ReadStringUni();
    }
    #endregion

    #region public methods
    /// <summary>
    ///  Determines the flags for opening a CNG key storage provider (KSP) implementation
    /// </summary>
    /// <param name="silentMode">https://docs.microsoft.com/en-us/windows/win32/api/ncrypt/nf-ncrypt-ncryptopenstorageprovider#remarks</param>
    public static OpenStorageProviderFlags GetOpenStorageProviderFlags(
        SilentMode silentMode,
        CryptographicContext cryptographicContext)
    {
        var result = OpenStorageProviderFlags.None;
        if (SilentMode.On == silentMode)
        {
            result |= OpenStorageProviderFlags.NCRYPT_SILENT_FLAG;
        }

        // Only User and Machine pass. Any other value, including an undefined cast, throws
        // ArgumentException. The returned flags depend on silentMode alone.
        if (CryptographicContext.User != cryptographicContext && CryptographicContext.Machine != cryptographicContext)
        {
            throw new ArgumentException($"invalid value for {nameof(CryptographicContext)}: {cryptographicContext}");
        }

        return result;
    }

    /// <summary>
    /// Queries the storage provider for a list of all the providers installed.
    /// </summary>
    public static List<CngProvider> EnumStorageProviders()
    {
        var result = new List<CngProvider>();
        // The silent flag keeps the enumeration from showing any provider UI.
        SECURITY_STATUS securityStatus = NCryptDll.NCryptEnumStorageProviders(out uint pdwProviderCount, out var pproviderList, EnumCngProvidersFlags.NCRYPT_SILENT_FLAG);
        // The list buffer goes under using before the status check, so NCryptFreeBuffer runs even
        // when the call failed and the method throws.
        using (pproviderList)
        {
            if (SECURITY_STATUS.ERROR_SUCCESS != securityStatus)
            {
                throw new CalvaNorCryptographicException((int)securityStatus);
            }

            // Entries are turned into CngProvider objects inside the using block, while the native
            // list is still allocated.
            var providerList = pproviderList.GetProviderList(pdwProviderCount);
            foreach (var provider in providerList)
            {
                result.Add(new CngProvider(provider.pszName));
            }
            return result;
        }
    }

    /// <summary>
    /// Open a handle to a CNG key storage provider (KSP) implementation
    /// </summary>
    public static SafeCngProviderHandle OpenProvider(string name, OpenStorageProviderFlags openStorageProviderFlags)
    {
        // The caller owns the returned handle; disposing it calls NCryptFreeObject.
        SECURITY_STATUS securityStatus = NCryptDll.NCryptOpenStorageProvider(out SafeCngProviderHandle hProvider, name, openStorageProviderFlags);
        if (SECURITY_STATUS.ERROR_SUCCESS != securityStatus)
        {
            throw new CalvaNorCryptographicException((int)securityStatus);
        }
        return hProvider;
    }

    /// <summary>
    /// Retrieves the implementation type flags.
    /// </summary>
    public static ProviderImplementation GetImplementationFlags(SafeCngProviderHandle hProvider)
    {
        // The raw value is cast straight to ProviderImplementation, so set bits without a named
        // member are kept.
        uint dwFlags = GetDWORDProperty(hProvider, "Impl Type", GetPropertyFlags.NCRYPT_SILENT_FLAG);
        return (ProviderImplementation)dwFlags;
    }

    public static ProviderImplementation GetImplementationFlags(SafeNCryptProviderHandle hProvider)
    {
        // The wrapper is created with ownsHandle false, so it never frees the handle. hProvider
        // stays the owner and must remain open until the call returns. The other overloads for
        // platform handles follow the same rule.
        return GetImplementationFlags(new SafeCngProviderHandle(hProvider.DangerousGetHandle(), false));
    }

    /// <param name="silentMode">https://docs.microsoft.com/en-us/windows/win32/api/ncrypt/nf-ncrypt-ncryptopenkey#remarks</param>
    public static OpenKeyFlags GetOpenKeyFlags(SilentMode silentMode, CryptographicContext cryptographicContext)
    {
        var result = OpenKeyFlags.None;
        if (SilentMode.On == silentMode)
        {
            result |= OpenKeyFlags.NCRYPT_SILENT_FLAG;
        }

        // User adds no flag, Machine adds NCRYPT_MACHINE_KEY_FLAG, and any other value throws
        // ArgumentException.
        if (CryptographicContext.User != cryptographicContext)
        {
            if (CryptographicContext.Machine == cryptographicContext)
            {
                result |= OpenKeyFlags.None | OpenKeyFlags.NCRYPT_MACHINE_KEY_FLAG;
            }
            else
            {
                throw new ArgumentException($"invalid value for {typeof(CryptographicContext).Name}: {cryptographicContext}");
            }
        }

        return result;
    }

    /// <summary>
    /// Retrieves the key's metadata - name, algorithm association, and the security descriptor.
    /// </summary>
    /// <exception cref="CalvaNorCryptographicException">Global error codes</exception>
    /// <exception cref="CalvaNorCryptographicException">NCrypt error codes</exception>
    public static List<NCryptKeyName> EnumKeys(SafeCngProviderHandle safeCngProviderHandle, CryptographicContext cryptographicContext)
    {
        var keys = new List<NCryptKeyName>();
        SafeCngKeyNameHandle pKeyName;
        // A zero state makes NCryptEnumKeys start at the first key, and each call advances it.
        var state = SafeCngEnumState.Zero;
        // The silent flag is always set. Machine keys are listed only for Machine; every other
        // value lists user keys.
        var dwFlags = EnumCngKeysFlags.Silent;

        if (cryptographicContext == CryptographicContext.Machine)
        {
            dwFlags |= EnumCngKeysFlags.MachineKey;
        }

        try
        {
            SECURITY_STATUS getNextKeySecurityStatus = NCryptDll.NCryptEnumKeys(safeCngProviderHandle, null, out pKeyName, ref state, dwFlags);
            // while there are keys to be accessed
            while (SECURITY_STATUS.NTE_NO_MORE_ITEMS != getNextKeySecurityStatus)
            {
                // Each key-name buffer is freed right after its entry is copied out by GetKeyName.
                using (pKeyName)
                {
                    if (SECURITY_STATUS.ERROR_SUCCESS != getNextKeySecurityStatus)
                    {
                        throw new CalvaNorCryptographicException((int)getNextKeySecurityStatus);
                    }

                    keys.Add(pKeyName.GetKeyName());
                }
                getNextKeySecurityStatus = NCryptDll.NCryptEnumKeys(safeCngProviderHandle, null, out pKeyName, ref state, dwFlags);
            }
        }
        finally
        {
            // Frees the enumeration state even when a call throws. A state that was never set
            // stays zero, and SafeHandle skips release for an invalid handle.
            state.Close();
        }
        return keys;
    }

    /// <summary>
    /// Opens a handle to an existing persisted key.
    /// </summary>
    /// <param name="safeCngProviderHandle">The handle to the CNG key storage provider (KSP).</param>
    /// <param name="keyName">A pointer to an unicode string that contains the name of the key to open.</param>
    /// <param name="legacyKeySpec">A KeyNumber enumeration (equivalent to a legacy AT_ value) that identifies the legacy key type.</param>
    /// <param name="openKeyFlags">The flags that modify the behavior of opening the key.</param>
    /// <exception cref="CalvaNorCryptographicException">Global error codes</exception>
    /// <exception cref="CalvaNorCryptographicException">NCrypt error codes</exception>
    public static SafeCngKeyHandle OpenCngKeyHandle(SafeCngProviderHandle safeCngProviderHandle, string keyName, KeyNumber legacyKeySpec, OpenKeyFlags openKeyFlags)
    {
        SECURITY_STATUS securityStatus = NCryptDll.NCryptOpenKey(safeCngProviderHandle, out SafeCngKeyHandle hKey, keyName, legacyKeySpec, openKeyFlags);
        if (SECURITY_STATUS.ERROR_SUCCESS != securityStatus)
        {
            throw new CalvaNorCryptographicException((int)securityStatus);
        }
        return hKey;
    }

    /// <summary>
    /// Opens a handle to an existing persisted key.
    /// </summary>
    /// <param name="safeCngProviderHandle">The handle to the CNG key storage provider (KSP).</param>
    /// <param name="keyName">A pointer to an unicode string that contains the name of the key to open.</param>
    /// <param name="legacyKeySpec">A KeyNumber enumeration (equivalent to a legacy AT_ value) that identifies the legacy key type.</param>
    /// <param name="openKeyFlags">The flags that modify the behavior of opening the key.</param>
    public static SafeNCryptKeyHandle OpenNCryptKeyHandle(SafeCngProviderHandle safeCngProviderHandle, string keyName, KeyNumber legacyKeySpec, OpenKeyFlags openKeyFlags)
    {
        // Same call as OpenCngKeyHandle, but it returns the platform SafeNCryptKeyHandle. The
        // caller owns the handle and disposes it.
        SECURITY_STATUS securityStatus = NCryptDll.NCryptOpenKey(safeCngProviderHandle, out SafeNCryptKeyHandle hKey, keyName, legacyKeySpec, openKeyFlags);
        if (SECURITY_STATUS.ERROR_SUCCESS != securityStatus)
        {
            throw new CalvaNorCryptographicException((int)securityStatus);
        }
        return hKey;
    }

    /// <summary>
    /// Determines the key type.
    /// </summary>
    /// <param name="hKey">key handle</param>
    public static CngKeyType GetKeyType(SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        // IsMachineKey reads the machine bit from this same property.
        return (CngKeyType)GetDWORDProperty(hKey, "Key Type", dwFlags);
    }

    /// <summary>
    /// Determines the key type.
    /// </summary>
    /// <param name="hKey">key handle</param>
    public static CngKeyType GetKeyType(SafeNCryptKeyHandle hKey)
    {
        return GetKeyType(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));
    }

    /// <summary>
    /// Gets the key length.
    /// </summary>
    public static uint GetKeyLength(SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        return GetDWORDProperty(hKey, "Length", dwFlags);
    }

    /// <summary>
    /// Gets the key length.
    /// </summary>
    public static uint GetKeyLength(SafeNCryptKeyHandle hKey)
    {
        return GetKeyLength(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));
    }

    /// <summary>
    /// Gets the key usages.
    /// </summary>
    public static CngKeyUsages GetKeyUsage(SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        return (CngKeyUsages)GetDWORDProperty(hKey, "Key Usage", dwFlags);
    }

    /// <summary>
    /// Gets the key usages.
    /// </summary>
    public static CngKeyUsages GetKeyUsage(SafeNCryptKeyHandle hKey)
    {
        return GetKeyUsage(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));
    }

    public static bool IsMachineKey(SafeCngKeyHandle hKey)
    {
        CngKeyType keyType = GetKeyType(hKey);
        // Machine scope comes from the key's own "Key Type" property, not from the flags the key
        // was opened with.
        return keyType.HasFlag(CngKeyType.NCRYPT_MACHINE_KEY_FLAG);
    }

    public static bool IsMachineKey(SafeNCryptKeyHandle hKey)
    {
        return IsMachineKey(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));
    }

    /// <summary>
    /// Gets the key CNG algorithm.
    /// </summary>
    /// <param name="hKey">key handle</param>
    public static CngAlgorithm GetCngAlgorithm(SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        // An empty name makes the CngAlgorithm constructor throw.
        return new CngAlgorithm(GetUnicodeStringProperty(hKey, "Algorithm Name", dwFlags));
    }

    /// <summary>
    /// Gets the key CNG algorithm.
    /// </summary>
    public static CngAlgorithm GetCngAlgorithm(SafeNCryptKeyHandle hKey)
    {
        return GetCngAlgorithm(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));
    }

    /// <summary>
    /// Gets the key algorithm.
    /// </summary>
    /// <param name="hKey">key handle</param>
    public static KeyAlgorithm GetKeyAlgorithm(SafeCngKeyHandle hKey)
    {
        // Only RSA is recognized. Any other algorithm name maps to Unknown.
        if (GetCngAlgorithm(hKey).Equals(CngAlgorithm.Rsa)) return KeyAlgorithm.RSA;
        return KeyAlgorithm.Unknown;
    }

    /// <summary>
    /// Gets the key algorithm.
    /// </summary>
    public static KeyAlgorithm GetKeyAlgorithm(SafeNCryptKeyHandle hKey)
    {
        return GetKeyAlgorithm(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));
    }

    /// <summary>
    /// Gets the key name.
    /// </summary>
    public static string GetKeyName(SafeCngKeyHandle hKey)
    {
        const GetPropertyFlags dwFlags = GetPropertyFlags.NCRYPT_SILENT_FLAG;
        return GetUnicodeStringProperty(hKey, "Name", dwFlags);
    }

    /// <summary>
    /// Gets the key name.
    /// </summary>
    public static string GetKeyName(SafeNCryptKeyHandle hKey)
    {
        return GetKeyName(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));
    }

    /// <summary>
    /// Gets the key certificate.
    /// </summary>
    public static X509Certificate2 GetKeyCertificate(SafeCngKeyHandle hKey)
    {
        // A key without this property fails in the size query and throws
        // CalvaNorCryptographicException before any decoding starts.
        return X509CertificateLoader.LoadCertificate(GetBLOBProperty(hKey, "SmartCardKeyCertificate", GetPropertyFlags.NCRYPT_SILENT_FLAG));
    }

    /// <summary>
    /// Gets the key certificate.
    /// </summary>
    public static X509Certificate2 GetKeyCertificate(SafeNCryptKeyHandle hKey)
    {
        return GetKeyCertificate(new SafeCngKeyHandle(hKey.DangerousGetHandle(), false));
    }
    #endregion
}
#endregion
