/*
 * Owns a block of unmanaged memory from Marshal.AllocHGlobal and frees it with FreeHGlobal when
 * the SafeHandle is disposed or finalized. AllocHGlobal is the only way to get an owning, valid
 * handle, while Zero returns an invalid empty one that needs no release. AllocatedSize fixes the
 * byte count of the allocation. Size is tracked separately and can be lowered but never raised
 * above it. The Read methods all interpret memory starting at the beginning of the block.
 */
using System;
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Foundation.System.Native;

public class SafeHGlobalMemoryHandle : SafeHandle
{
    /// <summary>
    /// Each access builds a new handle instance.
    /// </summary>
    public static SafeHGlobalMemoryHandle Zero => new SafeHGlobalMemoryHandle();
    
    private SafeHGlobalMemoryHandle() : base(IntPtr.Zero, true)
    {
    }
    
    private SafeHGlobalMemoryHandle(IntPtr address, uint size, bool ownsHandle) : base(address, ownsHandle)
    {
        AllocatedSize = size;
        _size = size;
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    public uint AllocatedSize { get; }
    
    private uint _size;

    /// <summary>
    /// Size cannot be bigger than initial allocation size, which is saved in AllocatedSize
    /// </summary>
    public uint Size
    {
        get => _size;

        set
        {
            // Example: with AllocatedSize 16, setting Size to 8 succeeds and setting it to 17
            // throws.
            if (value > AllocatedSize)
            {
                throw new IndexOutOfRangeException();
            }
            _size = value;
        }
    }

    protected override bool ReleaseHandle()
    {
        try
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
        catch (Exception)
        {
            // A failure during freeing is reported to the runtime as a failed release rather than
            // thrown.
            return false;
        }
    }
    
    public static SafeHGlobalMemoryHandle AllocHGlobal(uint size)
    {
        return new SafeHGlobalMemoryHandle(Marshal.AllocHGlobal((int) size), size, true);
    }

    public byte[] ReadBytes()
    {
        var bytes = new byte[AllocatedSize];
        // Copies all AllocatedSize bytes, regardless of the current Size value.
        Marshal.Copy(handle, bytes, 0, (int)AllocatedSize);
        return bytes;
    }

    public uint ReadUInt32()
    {
        return (uint) Marshal.ReadInt32(handle);
    }

    public int ReadInt32()
    {
        return Marshal.ReadInt32(handle);
    }

    public string? ReadStringAnsi()
    {
        return Marshal.PtrToStringAnsi(handle);
    }

    public string? ReadStringAuto()
    {
        return Marshal.PtrToStringAuto(handle);
    }

    public string? ReadStringBSTR()
    {
        return Marshal.PtrToStringBSTR(handle);
    }

    public string? ReadStringUni()
    {
        return Marshal.PtrToStringUni(handle);
    }

    public T? ReadStructure<T>()
    {
        return Marshal.PtrToStructure<T>(handle);
    }
}
