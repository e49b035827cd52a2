/*
 * Declares P/Invoke entry points into crypt32.dll for reading certificate and store properties,
 * getting a certificate's private key, and exporting a public key from a CNG key or a CryptoAPI
 * provider. The property calls take a raw certificate context or store pointer, and a byte count
 * that goes in as the buffer size and comes back as the size written or needed. Handles from the
 * NCrypt and Advapi32 imports feed the export overloads.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Torderel.CalvaNor.Cryptography.Native.Advapi32;
using Torderel.CalvaNor.Cryptography.Native.NCryptApi;
using Torderel.CalvaNor.Foundation.System.Native;

using Microsoft.Win32.SafeHandles;

namespace Torderel.CalvaNor.Cryptography.Native.Crypt32;

internal static class Crypt32Dll
{
    const string DllName = "crypt32.dll";

    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CertGetCertificateContextProperty(
        nint pCertContext,
        CertificateContextProperties dwPropId,
        SafeHGlobalMemoryHandle pvData,
        ref uint pcbData);

    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CertGetStoreProperty(
        nint hCertStore,
        CertificateStoreProperties dwPropId,
        SafeHGlobalMemoryHandle pvData,
        ref uint pcbData);

    /// <summary>
    /// On success, the out handle is either a CryptoAPI provider or an NCrypt key, depending on the
    /// NCrypt flags, and pdwKeySpec tells which. When pfCallerFreeProvOrNCryptKey is true, the
    /// caller owns that raw handle and must free it with CryptReleaseContext or NCryptFreeObject.
    /// </summary>
    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptAcquireCertificatePrivateKey(
        nint pCertContext,
        AcquirePrivateKeyFlags dwFlags,
        nint pvParameters,
        out nint phCryptProvOrNCryptKey,
        out uint pdwKeySpec,
        out bool pfCallerFreeProvOrNCryptKey);

    /// <summary>
    /// There are three overloads for the same native export, one per handle kind, so each safe
    /// handle marshals to its own native pointer. The info pointer is a caller buffer of pcbInfo
    /// bytes; with zero, only the needed size is written to pcbInfo.
    /// </summary>
    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptExportPublicKeyInfo(
        SafeNCryptKeyHandle hNCryptKey,
        KeyNumber dwKeySpec,
        uint dwCertEncodingType,
        nint pInfo,
        ref uint pcbInfo);

    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptExportPublicKeyInfo(
        SafeCngKeyHandle hNCryptKey,
        KeyNumber dwKeySpec,
        uint dwCertEncodingType,
        nint pInfo,
        ref uint pcbInfo);

    /// <summary>
    /// dwCertEncodingType is a plain uint with no enum here, so each caller supplies the encoding
    /// constant itself.
    /// </summary>
    [DllImport(DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    public static extern bool CryptExportPublicKeyInfo(
        SafeCspProviderHandle hCryptoServiceProv,
        KeyNumber dwKeySpec,
        uint dwCertEncodingType,
        nint pInfo,
        ref uint pcbInfo);
}
