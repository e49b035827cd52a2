using System;

namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    /// see https://learn.microsoft.com/en-us/windows/win32/seccng/key-storage-provider-functions
    /// Bits read from the provider's "Impl Type" property, and several may be set at once: Hardware |
    /// Removable = 0x09. Bits without a member survive the cast from uint.
    /// </summary>
    [Flags]
    public enum ProviderImplementation : uint
    {
        /// <summary>
        /// NP_FLAG_HARDWARE.  0x00000001
        /// The KSP is backed by dedicated cryptographic hardware and may also provide a software implementation.
        /// </summary>
        Hardware = 0x00000001,

        /// <summary>
        /// This is not documented in MSDN
        /// see: NCRYPT_PCP_HYPERVISOR_FLAG (value: 0x00000020)
        /// Due to microsoft (MS Support) see documentation unclear but it seems to be some undocumented flag.
        /// For detailed information see: <see href="https://support.microsoft.com/en-us/topic/march-19-2024-kb5036210-os-build-17763-5458-preview-53e29fa6-8942-4d17-863f-43ebebd19831"/>
        /// </summary>
        [Obsolete("this flag is undocumented in MSDN")]
        UndocumentedMicrosoftSoftwareKeyStorageProviderFlagSinceWin1124H2 = 0x00000020,

        /// <summary>
        /// NP_FLAG_SOFTWARE.  0x00000002
        /// The KSP is implemented in software.
        /// </summary>
        Software = 0x00000002,

        /// <summary>
        /// NP_FLAG_UNKNOWN.  0x00000004
        /// The KSP is a mixed implementation.
        /// </summary>
        Unknown = 0x00000004,

        /// <summary>
        /// NP_FLAG_REMOVABLE.  0x00000008
        /// The KSP, PbftSmartCardKsp, implementation, provides smart cards and readers.
        /// </summary>
        Removable = 0x00000008,

        /// <summary>
        /// NP_FLAG_HARDWARE_RNG. 0x00000010.
        /// The KSP, NgcKsp, provides true RNG support.
        /// </summary>
        HardwareRng = 0x00000010
    }
}
