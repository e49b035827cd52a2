using System;
using Torderel.CalvaNor.Cryptography.Native.Advapi32;
using Torderel.CalvaNor.Cryptography.Native.NCryptApi;

namespace Torderel.CalvaNor.Cryptography.Native.Crypt32;

    /// <summary>
    /// Holds either a CSP provider handle or a CNG key handle. The unused one stays as its invalid
    /// Zero value.
    /// Wrapper class for an object that simplifies managing and disposing of key handles.
    /// Information for a certificate store: in *Certificate.DeleteCertificateFromCryptoProviderKeyStore* and
    /// *Certificate.DeleteCertificateFromCngKeyStore*.
    /// </summary>
    internal class CryptoServiceProviderOrCngKeyHandle : IDisposable
    {
        public SafeCspProviderHandle CryptoServiceProviderHandle { get; } = SafeCspProviderHandle.Zero;

        public SafeCngKeyHandle CngKeyHandle { get; } = SafeCngKeyHandle.Zero;

        /// <summary>
        /// The window handle is only stored here, never released.
        /// </summary>
        public IntPtr ParentHWnd { get; private set; } = IntPtr.Zero;

        public CryptoServiceProviderOrCngKeyHandle(SafeCspProviderHandle safeCryptoServiceProviderHandle, IntPtr parentHWnd)
        {
            CryptoServiceProviderHandle = safeCryptoServiceProviderHandle;
            ParentHWnd = parentHWnd;
        }

        public CryptoServiceProviderOrCngKeyHandle(SafeCngKeyHandle safeKeyHandle, IntPtr parentHWnd)
        {
            CngKeyHandle = safeKeyHandle;
            ParentHWnd = parentHWnd;
        }

        private bool Disposed { get; set; }

        /// <summary>
        /// Closed or invalid handles are skipped, so the unused Zero handle and handles closed
        /// elsewhere are left alone.
        /// A handle passed to a constructor is owned by this object from then on and cannot be used
        /// after disposal.
        /// </summary>
        private void Close()
        {
            if (CryptoServiceProviderHandle is { IsClosed: false, IsInvalid: false })
            {
                CryptoServiceProviderHandle.Close();
            }

            if (CngKeyHandle is { IsClosed: false, IsInvalid: false })
            {
                CngKeyHandle.Close();
            }
        }

        private void DisposeManagedResources()
        {
            Close();
        }

        private void DisposeUnmanagedResources()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            // The Disposed flag makes repeated Dispose calls do nothing.
            if (!Disposed)
            {
                if (disposing)
                {
                    DisposeManagedResources();
                }

                DisposeUnmanagedResources();

                Disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
