/*
 * Managed mirror of the Win32 CRYPT_KEY_PROV_INFO structure, laid out sequentially with Unicode
 * strings so native code can read and fill it.
 */
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.AuthToken.SmartCard
{
    /// <summary>
    /// Aggregate information required to create a <see cref="CryptAcquireContext"/>
    /// <para/>https://msdn.microsoft.com/en-us/library/windows/desktop/aa381013(v=vs.85).aspx
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CryptKeyProvInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? pwszContainerName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pwszProvName;
        public uint dwProvType;
        public uint dwFlags;
        public uint cProvParam;
        /// <summary>
        /// Native pointer to cProvParam provider parameter entries, kept as nint.
        /// </summary>
        public nint rgProvParam;
        public uint dwKeySpec;
    }
}
