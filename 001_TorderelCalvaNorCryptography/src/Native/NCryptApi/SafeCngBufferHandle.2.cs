using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

#region unsorted

/// <summary>
/// Owns memory that NCrypt allocated for the caller, such as enumeration results, and returns it
/// with NCryptFreeBuffer. A zero handle is invalid, so it is never released.
/// </summary>
internal class SafeCngBufferHandle : SafeHandle
{
    #region Construction/Cleanup/Dispose
    protected SafeCngBufferHandle()
        : base(IntPtr.Zero, true)
    { }

    protected SafeCngBufferHandle(IntPtr hProvider, bool ownsHandle)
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
        var securityStatus = NCryptDll.NCryptFreeBuffer(this.handle);
        return securityStatus == SECURITY_STATUS.ERROR_SUCCESS;
    }
    #endregion
}
#endregion
