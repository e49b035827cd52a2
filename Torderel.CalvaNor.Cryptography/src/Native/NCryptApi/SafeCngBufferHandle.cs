using System;
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

/// <summary>
/// Base for memory that NCrypt allocates and that must be released with NCryptFreeBuffer, as
/// opposed to objects released with NCryptFreeObject.
/// </summary>
internal class SafeCngBufferHandle : SafeHandle
{
    protected SafeCngBufferHandle()
      : base(IntPtr.Zero, true)
    {
    }

    protected SafeCngBufferHandle(IntPtr pBuffer, bool ownsHandle)
      : base(pBuffer, ownsHandle)
    {
    }

    /// <summary>
    /// A zero pointer counts as invalid, so ReleaseHandle is never run for an unset handle.
    /// </summary>
    public override bool IsInvalid => handle == IntPtr.Zero;

    /// <summary>resource cleanup will always succeed, even in  exceptional circumstances</summary>
    /// <exception cref="System.Runtime.InteropServices.ExternalException">If the function encounters an error exceptional to application operation.</exception>
    protected override bool ReleaseHandle()
    {
        var status = NCryptDll.NCryptFreeBuffer(handle);
        return status == SECURITY_STATUS.ERROR_SUCCESS;
    }
}
