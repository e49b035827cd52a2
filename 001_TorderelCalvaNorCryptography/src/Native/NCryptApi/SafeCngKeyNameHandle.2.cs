using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

#region unsorted

internal class SafeCngKeyNameHandle : SafeCngBufferHandle
{
    #region private constructs
    private SafeCngKeyNameHandle() { }
    #endregion

    #region Construction/Cleanup/Dispose
    public SafeCngKeyNameHandle(IntPtr hProvider, bool ownsHandle)
        : base(hProvider, ownsHandle)
    { }
    #endregion

    #region Public Properties
    static public SafeCngKeyNameHandle Zero => new SafeCngKeyNameHandle();
    #endregion

    #region Methods
    public NCryptKeyName GetKeyName()
    {
        // Copies the structure, strings included, so the result stays usable after this buffer is
        // freed.
        return (NCryptKeyName)Marshal.PtrToStructure(this.handle, typeof(NCryptKeyName))!;
    }
    #endregion Methods
}
#endregion
