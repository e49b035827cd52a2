/*
 * Reads certificate-context and certificate-store properties through Crypt32 in two calls. The
 * first call passes a zero buffer to learn the needed byte count. A buffer of that size is then
 * allocated in unmanaged memory, and the second call fills it. The public methods turn the filled
 * buffer into a key provider structure or a string, and the using declaration releases the buffer
 * when the method ends. A failed call in either step throws CalvaNorCryptographicException with
 * the last Win32 error.
 */
using Torderel.CalvaNor.Cryptography.Native.Crypt32;
using Torderel.CalvaNor.Foundation.System.Native;

using System;
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native;

internal class Cert
{
    public static CRYPT_KEY_PROV_INFO GetKeyProviderInfo(IntPtr pCertContext)
    {
        using SafeHGlobalMemoryHandle safeHGlobalMemoryHandle = GetCertificateContextProperty(pCertContext, CertificateContextProperties.CERT_KEY_PROV_INFO_PROP_ID);
        // The provider info is read out of the buffer while the handle is still alive.
        return safeHGlobalMemoryHandle.ReadStructure<CRYPT_KEY_PROV_INFO>();
    }

    public static string GetLocalizedStoreName(IntPtr hCertStore)
    {
        using SafeHGlobalMemoryHandle safeHGlobalMemoryHandle = GetStoreProperty(hCertStore, CertificateStoreProperties.CERT_STORE_LOCALIZED_NAME_PROP_ID);
        return safeHGlobalMemoryHandle.ReadStringAuto();
    }

    private static uint GetCertificateContextPropertySize(
        IntPtr pCertContext,
        CertificateContextProperties dwPropId)
    {
        // Starts at zero so the call, given the zero buffer, only reports the required size here.
        var size = 0u;

        if (!Crypt32Dll.CertGetCertificateContextProperty(
            pCertContext,
            dwPropId,
            SafeHGlobalMemoryHandle.Zero,
            ref size))
        {
            // The last Win32 error is read straight after the failed call, before another native
            // call can overwrite it.
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        return size;
    }

    /// <summary>
    /// Gets the properties of a certificate context.
    /// 
    /// See https://msdn.microsoft.com/en-us/library/windows/desktop/aa376079
    /// </summary>
    /// <exception cref="CalvaNorCryptographicException">
    /// the function failed while trying to retrieve the property
    /// </exception>
    private static SafeHGlobalMemoryHandle GetCertificateContextProperty(
        IntPtr pCertContext,
        CertificateContextProperties dwPropId)
    {
        // Sizing must come first; the allocation below depends on it.
        var size = GetCertificateContextPropertySize(pCertContext, dwPropId);
        SafeHGlobalMemoryHandle safeHGlobalMemoryHandle = SafeHGlobalMemoryHandle.AllocHGlobal(size);

        // size goes in as the buffer capacity and comes back as the number of bytes the call
        // wrote.
        if (!Crypt32Dll.CertGetCertificateContextProperty(
            pCertContext,
            dwPropId,
            safeHGlobalMemoryHandle,
            ref size))
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        // Stores the length the second call reported rather than the first estimate.
        safeHGlobalMemoryHandle.Size = size;

        return safeHGlobalMemoryHandle;
    }

    private static uint GetStorePropertySize(
        IntPtr hCertStore,
        CertificateStoreProperties dwPropId)
    {
        var size = 0u;

        if (!Crypt32Dll.CertGetStoreProperty(
            hCertStore,
            dwPropId,
            SafeHGlobalMemoryHandle.Zero,
            ref size))
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        return size;
    }

    /// <summary>
    /// Gets the properties of a certificate store.
    /// 
    /// See https://msdn.microsoft.com/en-us/library/aa376080
    /// </summary>
    /// <exception cref="CalvaNorCryptographicException">
    /// the function failed while trying to retrieve the property
    /// </exception>
    private static SafeHGlobalMemoryHandle GetStoreProperty(
        IntPtr hCertStore,
        CertificateStoreProperties dwPropId)
    {
        // Same two-call pattern as for certificate properties, applied to a store handle.
        var size = GetStorePropertySize(hCertStore, dwPropId);
        SafeHGlobalMemoryHandle safeHGlobalMemoryHandle = SafeHGlobalMemoryHandle.AllocHGlobal(size);

        if (!Crypt32Dll.CertGetStoreProperty(
            hCertStore,
            dwPropId,
            safeHGlobalMemoryHandle,
            ref size))
        {
            throw new CalvaNorCryptographicException(Marshal.GetLastWin32Error());
        }

        // Keeps the length reported by the filling call on the returned handle.
        safeHGlobalMemoryHandle.Size = size;

        return safeHGlobalMemoryHandle;
    }
}
