using System;
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

/// <summary>
/// Base for provider and key handles, released with NCryptFreeObject. Release reports success only
/// on ERROR_SUCCESS.
/// </summary>
internal class SafeCngObjectHandle : SafeHandle
{
    protected SafeCngObjectHandle()
      : base(IntPtr.Zero, true)
    {
    }


    /// <summary>
    /// With ownsHandle false, the handle is never freed here. The handle wrappers in NCrypt rely on
    /// this when borrowing another owner's handle.
    /// </summary>
    protected SafeCngObjectHandle(IntPtr hObject, bool ownsHandle)
      : base(hObject, ownsHandle)
    {
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    /// <summary>resource cleanup will always succeed, even in  exceptional circumstances</summary>
    /// <exception cref="System.Runtime.InteropServices.ExternalException">If the function encounters an error exceptional to application operation.</exception>
    protected override bool ReleaseHandle()
    {
        var status = NCryptDll.NCryptFreeObject(handle);
        return status == SECURITY_STATUS.ERROR_SUCCESS;
    }
}
