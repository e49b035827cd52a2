/*
 * SafeHandle for a loaded native module that calls Kernel32Dll.FreeLibrary on release. A zero
 * handle counts as invalid and is never released, and any exception thrown while freeing is
 * reported as a failed release.
 */
using System;
using System.Runtime.InteropServices;
using Torderel.CalvaNor.Foundation.System.Native.Kernel32;

namespace Torderel.CalvaNor.Foundation.System.Native;

public class SafeLibraryHandle : SafeHandle
{
    public static SafeLibraryHandle Zero => new SafeLibraryHandle();

    public override bool IsInvalid => handle == IntPtr.Zero;

    private SafeLibraryHandle() : base(IntPtr.Zero, true)
    {
    }

    protected override bool ReleaseHandle()
    {
        try
        {
            return Kernel32Dll.FreeLibrary(handle);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
