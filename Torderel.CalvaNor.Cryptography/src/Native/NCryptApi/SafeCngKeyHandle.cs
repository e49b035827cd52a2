using System;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

/// <summary>
/// The SafeHandle for an NCRYPT_KEY_HANDLE.
/// </summary>
internal class SafeCngKeyHandle : SafeCngObjectHandle
{
    /// <summary>
    /// The parameterless constructor yields an owning, invalid zero handle that native out
    /// parameters can fill.
    /// </summary>
    private SafeCngKeyHandle()
      : base()
    {
    }

    public SafeCngKeyHandle(IntPtr hKey, bool ownsHandle)
      : base(hKey, ownsHandle)
    {
    }

    /// <summary>
    /// Returns a new instance on each access, never a shared one.
    /// A fresh invalid placeholder on each access; closing it frees nothing.
    /// </summary>
    public static SafeCngKeyHandle Zero => new();
}
