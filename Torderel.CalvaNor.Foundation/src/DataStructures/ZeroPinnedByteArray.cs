/*
 * Holds a byte array pinned in memory so the garbage collector cannot move it, and overwrites its
 * contents with zeros before unpinning. Allocate first clears and releases any earlier array
 * before pinning a new one, and Dispose runs that same cleanup once.
 */
using System;
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Foundation.DataStructures;

public class ZeroPinnedByteArray : IDisposable
{
    public byte[] Bytes
    {
        get;
        private set;
    }

    public ZeroPinnedByteArray()
    {
        this.Allocate(0);
    }

    public ZeroPinnedByteArray(int size)
    {
        this.Allocate(size);
    }

    private void Allocate(int size)
    {
        this.Deallocate();
        this.Bytes = new byte[size];
        _pinnedBytesHandle = GCHandle.Alloc(this.Bytes, GCHandleType.Pinned);
    }

    private void Deallocate()
    {
        // Zeroing comes before freeing the handle, so the bytes are wiped while they are still
        // pinned in place.
        if (this.Bytes is not null)
        {
            for (int i = 0; i < Bytes.Length; i++)
            {
                this.Bytes[i] = 0;
            }
        }
        if (_pinnedBytesHandle.IsAllocated)
        {
            _pinnedBytesHandle.Free();
        }
    }

    private GCHandle _pinnedBytesHandle;
    private bool _disposed;

    #region Dispose implementation

    private void DisposeManagedResources()
    {
        this.Deallocate();
    }

    private void DisposeUnmanagedResources()
    {
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls do nothing.
        if (!_disposed)
        {
            if (disposing)
            {
                DisposeManagedResources();
            }
            DisposeUnmanagedResources();
            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
