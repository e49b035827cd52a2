using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Torderel.CalvaNor.Cryptography.Native.Crypt32;
using Torderel.CalvaNor.Foundation.System.Native;
using static Torderel.CalvaNor.Cryptography.Native.Crypt32.Crypt32Dll;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography.Native;

internal class Cert
{
    /// <summary>
    /// The returned structure is copied out of unmanaged memory before the buffer handle is
    /// disposed.
    /// </summary>
    public static CRYPT_KEY_PROV_INFO GetKeyProviderInfo(IntPtr pCertContext)
    {
        using (SafeHGlobalMemoryHandle structHandle = GetCertificateContextProperty(pCertContext, CertificateContextProperties.CERT_KEY_PROV_INFO_PROP_ID))
        {
            return structHandle.ReadStructure<CRYPT_KEY_PROV_INFO>();
        }
    }

    public static string GetLocalizedStoreName(IntPtr hCertStore)
    {
        using (SafeHGlobalMemoryHandle strHandle = GetStoreProperty(hCertStore, CertificateStoreProperties.CERT_STORE_LOCALIZED_NAME_PROP_ID))
        {
            return strHandle.ReadStringAuto();
        }
    }

    private static uint GetCertificateContextPropertySize(IntPtr pCertContext, CertificateContextProperties dwPropId)
    {
        uint pcbData = 0U;
        // The first call passes no buffer and only asks for the required byte count.
        bool flag = CertGetCertificateContextProperty(pCertContext, dwPropId, SafeHGlobalMemoryHandle.Zero, ref pcbData);
        if (!flag)
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }
        return pcbData;
    }

    /// <summary>
    /// Gets the properties of a certificate context.
    /// 
    /// See https://msdn.microsoft.com/en-us/library/windows/desktop/aa376079
    /// </summary>
    /// <exception cref="CalvaNorCryptographicException">
    /// the function failed while trying to retrieve the property
    /// </exception>
    private static SafeHGlobalMemoryHandle GetCertificateContextProperty(IntPtr pCertContext, CertificateContextProperties dwPropId)
    {
        uint pcbData = GetCertificateContextPropertySize(pCertContext, dwPropId);
        SafeHGlobalMemoryHandle safeHGlobalMemoryHandle = SafeHGlobalMemoryHandle.AllocHGlobal(pcbData);
        // The second call fills a buffer of the queried size. pcbData is updated to the number of
        // bytes actually written, and that count is stored as Size.
        bool flag = CertGetCertificateContextProperty(pCertContext, dwPropId, safeHGlobalMemoryHandle, ref pcbData);
        if (!flag)
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }
        safeHGlobalMemoryHandle.Size = pcbData;
        return safeHGlobalMemoryHandle;
    }

    private static uint GetStorePropertySize(IntPtr hCertStore, CertificateStoreProperties dwPropId)
    {
        uint pcbData = 0U;
        // Size query for the store property, following the same two-call pattern as for
        // certificate properties.
        bool flag = CertGetStoreProperty(hCertStore, dwPropId, SafeHGlobalMemoryHandle.Zero, ref pcbData);
        if (!flag)
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }
        return pcbData;
    }

    /// <summary>
    /// Gets the properties of a certificate store.
    /// 
    /// See https://msdn.microsoft.com/en-us/library/aa376080
    /// </summary>
    /// <exception cref="CalvaNorCryptographicException">
    /// the function failed while trying to retrieve the property
    /// </exception>
    private static SafeHGlobalMemoryHandle GetStoreProperty(IntPtr hCertStore, CertificateStoreProperties dwPropId)
    {
        uint pcbData = GetStorePropertySize(hCertStore, dwPropId);
        SafeHGlobalMemoryHandle safeHGlobalMemoryHandle = SafeHGlobalMemoryHandle.AllocHGlobal(pcbData);
        bool flag = CertGetStoreProperty(hCertStore, dwPropId, safeHGlobalMemoryHandle, ref pcbData);
        if (!flag)
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }
        safeHGlobalMemoryHandle.Size = pcbData;
        return safeHGlobalMemoryHandle;
    }
}
