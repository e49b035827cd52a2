/*
 * Loads a native library through Kernel32Dll.LoadLibrary and keeps the returned SafeLibraryHandle.
 * If the handle is invalid, Load throws a Win32Exception carrying the last Win32 error. Dispose
 * disposes the handle, which frees the library through SafeLibraryHandle.ReleaseHandle.
 */
using System;
using System.ComponentModel;
using Torderel.CalvaNor.Foundation.System.Native;
using Torderel.CalvaNor.Foundation.System.Native.Kernel32;

namespace Torderel.CalvaNor.Foundation.System;

public class SafeNativeLibrary : IDisposable
{
    private readonly SafeLibraryHandle _libraryHandle;

    public SafeLibraryHandle SafeLibraryHandle => _libraryHandle;

    private SafeNativeLibrary(SafeLibraryHandle libraryHandle)
    {
        _libraryHandle = libraryHandle;
    }

    public static SafeNativeLibrary Load(string filePath)
    {
        var libraryHandle = Kernel32Dll.LoadLibrary(filePath);
        if (libraryHandle.IsInvalid)
        {
            throw new Win32Exception();
        }
        return new SafeNativeLibrary(libraryHandle);
    }

    public void Dispose()
    {
        _libraryHandle?.Dispose();
    }
}
