/*
 * Owns a native NCryptKeyName buffer and reads it as a managed struct.
 */
using System;
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

/// <summary>
/// The SafeHandle for an NCryptKeyName buffer.
/// </summary>
internal class SafeCngKeyNameHandle : SafeCngBufferHandle
{
    private SafeCngKeyNameHandle()
      : base()
    {
    }

    public SafeCngKeyNameHandle(IntPtr pKeyName, bool ownsHandle)
      : base(pKeyName, ownsHandle)
    {
    }

    public static SafeCngKeyNameHandle Zero => new();

    /// <summary>
    /// Copies the struct and its strings into managed memory, so the result outlives disposal of
    /// this handle.
    /// </summary>
    public NCryptKeyName GetKeyName() => Marshal.PtrToStructure<NCryptKeyName>(handle);
}
