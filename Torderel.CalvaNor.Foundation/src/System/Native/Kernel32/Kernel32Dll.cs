/*
 * Declares P/Invoke entry points that load a native library by file path into a handle type and
 * free a library by its raw handle value.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Foundation.System.Native.Kernel32;

internal static class Kernel32Dll
{
    private const string DllName = "kernel32.dll";

    /// <summary>
    /// SetLastError lets callers read the Win32 error with Marshal.GetLastWin32Error after a failed
    /// call.
    /// </summary>
    [DllImport(DllName, BestFitMapping = false, CharSet = CharSet.Unicode, EntryPoint = "LoadLibrary", SetLastError = true, ThrowOnUnmappableChar = true)]
    public static extern SafeLibraryHandle LoadLibrary(string filePath);
        
    [DllImport(DllName, BestFitMapping = false, CharSet = CharSet.Unicode, EntryPoint = "FreeLibrary", SetLastError = true, ThrowOnUnmappableChar = true)]
    public static extern bool FreeLibrary(nint libraryHandle);
}
