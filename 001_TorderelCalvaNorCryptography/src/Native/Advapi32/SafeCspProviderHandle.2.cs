using Torderel.CalvaNor.Cryptography.Native.NCryptApi;
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

#region unsorted

internal class SafeCspProviderHandle : SafeHandle
{
    private SafeCspProviderHandle()
        : base(IntPtr.Zero, true)
    { }

    /// <summary>
    /// The release flags are fixed here and passed to CryptReleaseContext when the handle is freed.
    /// A zero handle is never released.
    /// </summary>
    public SafeCspProviderHandle(IntPtr hProvider, bool ownsHandle, ReleaseContextFlags releaseContextFlags = ReleaseContextFlags.None)
        : base(hProvider, ownsHandle)
    {
        this.ReleaseContextFlags = releaseContextFlags;
    }

    public static SafeCspProviderHandle Zero => new SafeCspProviderHandle();

    public override bool IsInvalid
    {
        get
        {
            return handle == IntPtr.Zero;
        }
    }

    public ReleaseContextFlags ReleaseContextFlags { get; }

    protected override bool ReleaseHandle()
    {
        return Advapi32Dll.CryptReleaseContext(this.handle, this.ReleaseContextFlags);
    }
}
#endregion
