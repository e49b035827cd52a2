/*
 * Managed layout of the key provider info held in a certificate's CERT_KEY_PROV_INFO_PROP_ID
 * property. It uses default sequential layout, so field order must match the native structure. The
 * two names marshal as UTF-16 string pointers, and rgProvParam stays a raw pointer to cProvParam
 * entries.
 */
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented

using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography.Native.Crypt32;

internal struct CRYPT_KEY_PROV_INFO
{
    [MarshalAs(UnmanagedType.LPWStr)]
    public string? pwszContainerName;

    [MarshalAs(UnmanagedType.LPWStr)]
    public string? pwszProvName;

    public ProviderType dwProvType;

    public uint dwFlags;

    public uint cProvParam;

    public nint rgProvParam;

    public KeyNumber dwKeySpec;
}
