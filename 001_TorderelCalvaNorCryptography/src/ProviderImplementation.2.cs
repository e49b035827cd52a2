using Torderel.CalvaNor.Cryptography.Native.NCryptApi;

namespace Torderel.CalvaNor.Cryptography;

#region unsorted

/// <summary>
/// Bits read from the provider's "Impl Type" property, and several may be set at once: Hardware |
/// Removable = 0x09. Bits without a member survive the cast from uint.
/// </summary>
[Flags]
public enum ProviderImplementation : uint
{
    /// <summary>
    /// see: <see cref="NCryptImplTypeFlags.NCRYPT_IMPL_HARDWARE_FLAG"/>
    /// </summary>
    Hardware = 0x00000001,

    /// <summary>
    /// see: <see cref="NCryptImplTypeFlags.NCRYPT_IMPL_SOFTWARE_FLAG"/>
    /// </summary>
    Software = 0x00000002,

    /// <summary>
    /// see: <see cref="NCryptImplTypeFlags.NCRYPT_IMPL_UNKNOWN_FLAG"/>
    /// </summary>
    Unknown = 0x00000004,

    /// <summary>
    /// see: <see cref="NCryptImplTypeFlags.NCRYPT_IMPL_REMOVABLE_FLAG"/>
    /// </summary>
    Removable = 0x00000008,

    /// <summary>
    /// see: <see cref="NCryptImplTypeFlags.NCRYPT_IMPL_HARDWARE_RNG_FLAG"/>
    /// </summary>
    HardwareRng = 0x00000010,

    /// <summary>
    /// see: <see cref="NCryptImplTypeFlags.NCRYPT_PCP_HYPERVISOR_FLAG"/>  (value: 0x00000020)
    /// Due to microsoft (MS Support) see documentation unclear but it seems to be some undocumented flag.
    /// For detailed information see: <see href="https://support.microsoft.com/en-us/topic/march-19-2024-kb5036210-os-build-17763-5458-preview-53e29fa6-8942-4d17-863f-43ebebd19831"/>
    /// </summary>
    [Obsolete("this flag is undocumented in MSDN")]
    UndocumentedMicrosoftSoftwareKeyStorageProviderFlagSinceWin1124H2 = 0x00000020,
}
#endregion
