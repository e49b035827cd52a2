namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

#region unsorted

internal class SafeCngProviderHandle : SafeCngObjectHandle {
    private SafeCngProviderHandle() { }
    public SafeCngProviderHandle(IntPtr hProvider, bool ownsHandle)
        : base(hProvider, ownsHandle)
    { }

    /// <summary>
    /// A fresh invalid placeholder on each access; disposing it frees nothing.
    /// </summary>
    static public SafeCngProviderHandle Zero => new SafeCngProviderHandle();
}
#endregion
