/*
 * Declares P/Invoke entry points into two builds of one native library, one static class for each
 * file name. The two classes expose the same three functions, so a caller picks the class that
 * matches the process bitness. Each call sets the Win32 last error, which
 * Marshal.GetLastWin32Error can read, and returns a one-byte boolean.
 */
using System;
using System.Runtime.InteropServices;

namespace Torderel.Security.SmartVerify.SmartCard.Native.CalvaNorHostApi;

#pragma warning disable SYSLIB1054 // C#-basierte LibraryImportAttribute verwenden, um den Marshallingcode für die P/Invoke-Methode zur Kompilierungszeit anstelle von Laufzeit zu generieren
/// <summary>
/// Provides access to the DLL for 64-bit applications
/// </summary>
public static class CalvaNorHostApi64Dll
{
    /// <summary>
    /// Every DllImport in this class uses this name, and the library is found through the normal
    /// DLL search order on the first call.
    /// </summary>
    public const string DllName = "CalvaNorHostApiDll64.dll";

    /// <summary>
    /// UnmanagedType.U1 reads the native return as one byte, where nonzero means true, instead of
    /// the default four-byte BOOL.
    /// </summary>
    [DllImport(DllName, SetLastError = true, BestFitMapping = false)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CRegisterMsgListener(nint hWnd);
    [DllImport(DllName, SetLastError = true, BestFitMapping = false)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CUnregisterMsgListener(nint hWnd);
    /// <summary>
    /// The bool parameter has no MarshalAs, so it is passed with the default four-byte Win32 BOOL
    /// layout.
    /// </summary>
    [DllImport(DllName, SetLastError = true, BestFitMapping = false)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CIsCalvaNorHostRunning(bool pure);
} // class CalvaNorHostApi64Dll


/// <summary>
/// Provides access to the DLL for 32-bit applications
/// </summary>
public static class CalvaNorHostApiDll
{
    /// <summary>
    /// Calling into a library whose bitness does not match the process raises
    /// BadImageFormatException on the first call.
    /// </summary>
    public const string DllName = "CalvaNorHostApiDll.dll";

    [DllImport(DllName, SetLastError = true, BestFitMapping = false)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CRegisterMsgListener(nint hWnd);
    [DllImport(DllName, SetLastError = true, BestFitMapping = false)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CUnregisterMsgListener(nint hWnd);
    [DllImport(DllName, SetLastError = true, BestFitMapping = false)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CIsCalvaNorHostRunning(bool pure);
} // class CalvaNorHostApiDll
