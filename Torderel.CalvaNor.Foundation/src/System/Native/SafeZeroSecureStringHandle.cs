/*
 * Holds an unmanaged copy of a SecureString made by Marshal.SecureStringToGlobalAllocUnicode or
 * SecureStringToGlobalAllocAnsi. The stored Encoding records which of the two was used, so release
 * can call the matching ZeroFree method, which overwrites the memory before freeing it.
 * AllocatedSize records the byte count including the terminating null. GetZeroPinnedByteArray
 * copies exactly that many bytes into a new ZeroPinnedByteArray, which the caller then owns.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Torderel.CalvaNor.Foundation.DataStructures;

namespace Torderel.CalvaNor.Foundation.System.Native;

public class SafeZeroSecureStringHandle : SafeHandle
{
    public enum MarshalEncoding
    {
        GlobalUnicode,
        GlobalAnsi
    }
    public static SafeZeroSecureStringHandle Zero => new SafeZeroSecureStringHandle();
    
    private SafeZeroSecureStringHandle() : base(IntPtr.Zero, true)
    {
    }

    private SafeZeroSecureStringHandle(IntPtr address, uint size, MarshalEncoding marshalEncoding) : base(address, true)
    {
        AllocatedSize = size;
        Encoding = marshalEncoding;
    }
    public override bool IsInvalid => handle == IntPtr.Zero;

    public uint AllocatedSize { get; }
    
    public MarshalEncoding Encoding { get; }

    [SecurityCritical]
    protected override bool ReleaseHandle()
    {
        try
        {
            // The free call must match the allocation call. Zero handles are invalid, so their
            // default Encoding is never used here.
            switch (Encoding)
            {
                case MarshalEncoding.GlobalUnicode:
                    Marshal.ZeroFreeGlobalAllocUnicode(handle);
                    return true;
                case MarshalEncoding.GlobalAnsi:
                    Marshal.ZeroFreeGlobalAllocAnsi(handle);
                    return true;
                // An unknown Encoding leaves the memory unfreed and reports the release as failed.
                default:
                    return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static SafeZeroSecureStringHandle AllocGlobalUnicode(SecureString secureString)
    {
        // Example: a 5-char string takes (5 + 1) * 2 = 12 bytes, two per UTF-16 char plus a
        // two-byte null terminator.
        return new SafeZeroSecureStringHandle(Marshal.SecureStringToGlobalAllocUnicode(secureString), (uint) ((secureString.Length + 1) * 2), MarshalEncoding.GlobalUnicode);
    }

    public static SafeZeroSecureStringHandle AllocGlobalAnsi(SecureString secureString)
    {
        // Example: a 5-char string takes 5 + 1 = 6 bytes, one per char plus the null terminator.
        return new SafeZeroSecureStringHandle(Marshal.SecureStringToGlobalAllocAnsi(secureString), (uint) (secureString.Length + 1), MarshalEncoding.GlobalAnsi);
    }

    public ZeroPinnedByteArray GetZeroPinnedByteArray()
    {
        var zeroPinnedArray = new ZeroPinnedByteArray((int) AllocatedSize);
        Marshal.Copy(handle, zeroPinnedArray.Bytes, 0, (int) AllocatedSize);
        return zeroPinnedArray;
    }
}
