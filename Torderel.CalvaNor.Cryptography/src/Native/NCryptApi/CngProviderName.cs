/*
 * Managed view of one entry in the provider list returned by NCryptEnumStorageProviders. Both
 * fields marshal as UTF-16 string pointers, name first and comment second.
 */
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1600 // Elements should be documented

using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

internal struct CngProviderName
{
    [MarshalAs(UnmanagedType.LPWStr)]
    public string? pszName;

    [MarshalAs(UnmanagedType.LPWStr)]
    public string? pszComment;
}
