using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Foundation;

/// <summary>
/// Traceless array cannot be \0 terminated because it is not for use in unmanaged code
/// it is just for memory clearance after usage.
/// For use in unmanaged code obtain a string, which is a traceless array internally,
/// or obtain the char[] array from string used in memory, and clear it afterward by setting each value to '\0'
/// the obtained pointer from the string can then be used
/// </summary>
public class TracelessArray<T> : IDisposable, IEnumerable<T>
{
    public T[] Values { get; }

    public int Length => Values.Length;

    public T this[int index]
    {
        get => Values[index];
        set => Values[index] = value;
    }

    private GCHandle pinnedHandle;
    private bool isDisposed;

    public TracelessArray(int size = 0)
    {
        Values = size == 0 ? Array.Empty<T>() : new T[size];
        // GCHandle.Alloc with no type argument makes a normal handle, so the array is kept alive
        // but can still be moved by the collector.
        pinnedHandle = GCHandle.Alloc(Values);
    }

    public TracelessArray(T[] values)
    {
        Values = values;
        pinnedHandle = GCHandle.Alloc(Values);
    }

    /// <summary>
    /// The given handle becomes owned by this instance and is freed on Dispose, so the caller must
    /// not free it as well.
    /// </summary>
    public TracelessArray(T[] values, GCHandle pinnedHandle)
    {
        Values = values;
        this.pinnedHandle = pinnedHandle;
    }

    public void CopyFrom(TracelessArray<T> values)
    {
        CopyFrom(values, values.Length);
    }

    public void CopyFrom(TracelessArray<T> values, int length)
    {
        CopyFrom(values, (long) length);
    }

    public void CopyFrom(TracelessArray<T> values, long length)
    {
        CopyFrom(values.Values, length);
    }

    public void CopyFrom(T[] values)
    {
        CopyFrom(values, values.Length);
    }
    
    public void CopyFrom(T[] values, int length)
    {
        CopyFrom(values, (long) length);
    }
    
    /// <summary>
    /// Copies from index 0 and silently truncates to the destination length; a shorter source with
    /// a larger length throws from Array.Copy.
    /// </summary>
    public void CopyFrom(T[] values, long length)
    {
        Array.Copy(values, 0L, Values, 0L, length <= Values.Length ? length : Values.Length);
    }

    public IEnumerator<T> GetEnumerator()
    {
        return ((IEnumerable<T>)Values).GetEnumerator();
    }


    global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
    {
        return Values.GetEnumerator();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }


    protected virtual void Dispose(bool disposing)
    {
        if (isDisposed)
        {
            return;
        }

        if (disposing)
        {
            // free all memory
            Array.Clear(Values, 0, Values.Length);
            pinnedHandle.Free();
        }

        isDisposed = true;
    }
}
