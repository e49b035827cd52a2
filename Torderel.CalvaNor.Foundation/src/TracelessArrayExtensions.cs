/*
 * Copies elements from unmanaged memory into a TracelessArray of bytes, chars, doubles or floats
 * using Marshal.Copy. length counts elements, not bytes, and is clamped to the array's length, so
 * longer input is cut off instead of overrunning the array. Example: a 4-char array with length 10
 * receives 4 chars, which is 8 bytes read from the pointer.
 */
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Foundation;

public static class TracelessArrayExtensions
{
    public static void CopyBytesFrom(this TracelessArray<byte> tracelessArray, IntPtr bytes, int length)
    {
        Marshal.Copy(bytes, tracelessArray.Values, 0, length <= tracelessArray.Values.Length ? length : tracelessArray.Values.Length);
    }
    
    public static void CopyCharactersFrom(this TracelessArray<char> tracelessArray, IntPtr characters, int length)
    {
        Marshal.Copy(characters, tracelessArray.Values, 0, length <= tracelessArray.Values.Length ? length : tracelessArray.Values.Length);
    }
    
    public static void CopyDoublesFrom(this TracelessArray<double> tracelessArray, IntPtr doubles, int length)
    {
        Marshal.Copy(doubles, tracelessArray.Values, 0, length <= tracelessArray.Values.Length ? length : tracelessArray.Values.Length);
    }
    
    public static void CopyFloatsFrom(this TracelessArray<float> tracelessArray, IntPtr floats, int length)
    {
        Marshal.Copy(floats, tracelessArray.Values, 0, length <= tracelessArray.Values.Length ? length : tracelessArray.Values.Length);
    }
}
