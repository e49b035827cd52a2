namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

#region unsorted

internal class SafeCngKeyHandle : SafeCngObjectHandle {
    private SafeCngKeyHandle() { }
    public SafeCngKeyHandle(IntPtr hKey, bool ownsHandle)
        : base(hKey, ownsHandle)
    { }

    /// <summary>
    /// A fresh invalid placeholder on each access; closing it frees nothing.
    /// </summary>
    static public SafeCngKeyHandle Zero => new SafeCngKeyHandle();
}
#endregion
