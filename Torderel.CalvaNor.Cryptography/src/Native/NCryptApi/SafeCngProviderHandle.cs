/*
 * Typed handle for a CNG storage provider; release goes through NCryptFreeObject in the base
 * class.
 */
using System;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

/// <summary>
/// The SafeHandle for an NCRYPT_PROV_HANDLE.
/// </summary>
internal class SafeCngProviderHandle : SafeCngObjectHandle
{
    private SafeCngProviderHandle()
      : base()
    {
    }

    public SafeCngProviderHandle(IntPtr hProvider, bool ownsHandle)
      : base(hProvider, ownsHandle)
    {
    }

    /// <summary>
    /// A new invalid instance on each access.
    /// </summary>
    public static SafeCngProviderHandle Zero => new();
}
