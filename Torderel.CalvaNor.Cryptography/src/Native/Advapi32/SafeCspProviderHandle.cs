/*
 * Wraps a CryptoAPI provider context so that releasing it calls CryptReleaseContext with the flags
 * chosen at construction.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
// ReSharper disable UnusedType.Global

namespace Torderel.CalvaNor.Cryptography.Native.Advapi32;
    /// <summary>
    /// Safe Handle for CSP Provider Handles.
    /// </summary>
    internal class SafeCspProviderHandle : SafeHandle
    {
        private SafeCspProviderHandle()
            : base(IntPtr.Zero, true)
        {
        }

        public SafeCspProviderHandle(IntPtr hProvider, bool ownsHandle, ReleaseContextFlags releaseContextFlags = ReleaseContextFlags.None)
            : base(hProvider, ownsHandle)
        {
            ReleaseContextFlags = releaseContextFlags;
        }

        /// <summary>
        /// Each access builds a new invalid placeholder; closing it calls nothing native, because a
        /// zero handle counts as invalid.
        /// </summary>
        public static SafeCspProviderHandle Zero => new();

        public override bool IsInvalid => handle == IntPtr.Zero;
        public ReleaseContextFlags ReleaseContextFlags { get; }

        protected override bool ReleaseHandle()
        {
            // Uses the flags stored by the constructor; when ownsHandle is false this never runs.
            return Advapi32Dll.CryptReleaseContext(handle, ReleaseContextFlags);
        }
    }
