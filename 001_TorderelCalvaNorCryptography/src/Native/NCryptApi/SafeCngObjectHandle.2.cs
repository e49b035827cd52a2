using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

#region unsorted

/// <summary>
/// Base for provider and key handles, released with NCryptFreeObject. A zero handle is invalid and
/// never released, and wrappers built with ownsHandle false never free.
/// </summary>
internal class SafeCngObjectHandle : SafeHandle
{
    #region Construction/Cleanup/Dispose
    protected SafeCngObjectHandle()
        : base(IntPtr.Zero, true)
    { }

    protected SafeCngObjectHandle(IntPtr hProvider, bool ownsHandle)
        : base(hProvider, ownsHandle)
    { }
    #endregion

    #region SafeHandle Overrides
    public override bool IsInvalid
    {
        get { return handle == IntPtr.Zero; }
    }

    /// <summary>resource cleanup will always succeed, even in  exceptional circumstances</summary>
    /// <exception cref="System.Runtime.InteropServices.ExternalException">If the function encounters an error exceptional to application operation.</exception>
    protected override bool ReleaseHandle()
    {
        var securityStatus = NCryptDll.NCryptFreeObject(this.handle);
        return securityStatus == SECURITY_STATUS.ERROR_SUCCESS;
    }
    #endregion
}
#endregion
