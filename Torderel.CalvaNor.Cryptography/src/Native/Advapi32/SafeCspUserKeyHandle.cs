using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
// ReSharper disable UnusedType.Global

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;
    /// <summary>
    /// Safe Handle for CSP User Key Handles.
    /// Owns a CryptoAPI key, which is destroyed with CryptDestroyKey on release.
    /// </summary>
    internal class SafeCspUserKeyHandle : SafeHandle
    {
        /// <summary>
        /// The parameterless constructor yields an owning zero handle for native out parameters.
        /// </summary>
        private SafeCspUserKeyHandle()
            : base(IntPtr.Zero, true)
        {
        }

        public SafeCspUserKeyHandle(IntPtr hKey, bool ownsHandle)
            : base(hKey, ownsHandle)
        {
        }

        public static SafeCspUserKeyHandle Zero => new();

        public override bool IsInvalid => handle == IntPtr.Zero;

        /// <summary>
        /// The key is released with CryptDestroyKey. A zero handle counts as invalid and never
        /// reaches this point.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return Advapi32Dll.CryptDestroyKey(handle);
        }
    }
