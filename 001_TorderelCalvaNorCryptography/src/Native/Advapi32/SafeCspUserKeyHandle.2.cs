using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;

#region unsorted

/// <summary>
/// Owns a CryptoAPI key, which is destroyed with CryptDestroyKey on release. A zero handle is
/// invalid and is skipped.
/// </summary>
internal class SafeCspUserKeyHandle : SafeHandle
{
    private SafeCspUserKeyHandle()
        : base(IntPtr.Zero, true)
    { }

    public SafeCspUserKeyHandle(IntPtr hProvider, bool ownsHandle)
        : base(hProvider, ownsHandle)
    { }

    static public SafeCspUserKeyHandle Zero => new SafeCspUserKeyHandle();

    public override bool IsInvalid
    {
        get { return handle == IntPtr.Zero; }
    }

    protected override bool ReleaseHandle()
    {
        return Advapi32Dll.CryptDestroyKey(this.handle);
    }
}
#endregion
