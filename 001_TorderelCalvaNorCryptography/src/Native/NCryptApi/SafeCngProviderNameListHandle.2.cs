using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

#region unsorted

internal class SafeCngProviderNameListHandle : SafeCngBufferHandle {
    #region private constructs
    private SafeCngProviderNameListHandle() { }
    #endregion

    #region Construction/Cleanup/Dispose
    public SafeCngProviderNameListHandle(IntPtr hProvider, bool ownsHandle)
        : base(hProvider, ownsHandle)
    { }
    #endregion

    #region Public Properties
    static public SafeCngProviderNameListHandle Zero => new SafeCngProviderNameListHandle();
    #endregion

    #region Methods
    /// <summary>
    /// Walks a contiguous native array, stepping by the marshalled struct size. pdwCount must come
    /// from the same enumeration call, and zero gives an empty list.
    /// </summary>
    public List<CngProviderName> GetProviderList(uint pdwCount)  {
        List<CngProviderName> result = new List<CngProviderName>() ;
        var ptr = this.handle;
        for (int i = 0; i < pdwCount; i++) {
            result.Add(Marshal.PtrToStructure<CngProviderName>(ptr));
            ptr = ptr + Marshal.SizeOf<CngProviderName>();
        }
        return result ;
    }
    #endregion Methods
}
#endregion
