namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

#region unsorted

internal class SafeCngEnumState : SafeCngBufferHandle {
    private SafeCngEnumState() { }
    public SafeCngEnumState(IntPtr hProvider, bool ownsHandle)
        : base(hProvider, ownsHandle)
    { }

    /// <summary>
    /// Each access yields a fresh zero state that starts a new enumeration.
    /// </summary>
    static public SafeCngEnumState Zero => new SafeCngEnumState();
}
#endregion
