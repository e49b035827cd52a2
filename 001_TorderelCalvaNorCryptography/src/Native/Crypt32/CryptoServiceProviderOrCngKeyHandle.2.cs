using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography.Native.NCryptApi;
using Torderel.CalvaNor.Cryptography.Native.Advapi32;

namespace Torderel.CalvaNor.Cryptography.Native.Crypt32;

#region unsorted

/// <summary>
/// Wrapper class for an object that simplifies managing and disposing of key handles.
/// Information for a certificate store: in *Certificate.DeleteCertificateFromCryptoProviderKeyStore* and
/// *Certificate.DeleteCertificateFromCngKeyStore*.
/// </summary>
internal class CryptoServiceProviderOrCngKeyHandle : IDisposable
{
    private bool _disposed = false;

    /// <summary>
    /// Each constructor sets exactly one handle. The other keeps its invalid Zero placeholder,
    /// which Close skips.
    /// </summary>
    public SafeCspProviderHandle CryptoServiceProviderHandle { get; } = SafeCspProviderHandle.Zero;
    public SafeCngKeyHandle CngKeyHandle { get; } = SafeCngKeyHandle.Zero;

    public IntPtr ParentHWnd { get; private set; } = IntPtr.Zero;

    public CryptoServiceProviderOrCngKeyHandle(SafeCspProviderHandle safeCryptoServiceProviderHandle, IntPtr parentHWnd)
    {
        this.CryptoServiceProviderHandle = safeCryptoServiceProviderHandle;
        this.ParentHWnd = parentHWnd;
    }
    public CryptoServiceProviderOrCngKeyHandle(SafeCngKeyHandle safeKeyHandle, IntPtr parentHWnd)
    {
        this.CngKeyHandle = safeKeyHandle;
        this.ParentHWnd = parentHWnd;
    }

    /// <summary>
    /// Closes whichever handle is still open. A handle passed to a constructor is owned by this
    /// object from then on and cannot be used after disposal.
    /// </summary>
    void Close()
    {
        if (!CryptoServiceProviderHandle.IsClosed && !CryptoServiceProviderHandle.IsInvalid) {
            CryptoServiceProviderHandle.Close();
        }
        if (!CngKeyHandle.IsClosed && !CngKeyHandle.IsInvalid) {
            CngKeyHandle.Close();
        }
    }

    private void DisposeManagedResources()
    {
        Close();
    }

    private void DisposeUnmanagedResources()
    { }

    #region IDisposable Members
    protected virtual void Dispose(bool disposing)
    {
        // After the first call, repeated Dispose calls do nothing.
        if (!_disposed) {
            if (disposing) {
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
    #endregion IDisposable Members
}
#endregion
