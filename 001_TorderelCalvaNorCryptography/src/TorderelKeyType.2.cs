using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography;

#region unsorted

/// <summary>
/// The key types available in TORDEREL.
/// </summary>
[Flags]
public enum TorderelKeyType {
    /// <summary>
    /// The key has the user scope.
    /// Behind this scenario stands a software key (see <see cref="ProviderType.CSP_RSA_AES"/>)
    /// </summary>
    User = 0x1,
    /// <summary>
    /// The key is part of the ELSTER scenario.
    /// </summary>
    Elster = 0x2,
    /// <summary>
    /// The key has the machine scope.
    /// Behind this scenario stands a hardware key  (see <see cref="ProviderType.CSP_RSA_FULL"/>)
    /// </summary>
    Machine = 0x4,
    /// <summary>
    /// Each value is a single bit so that kinds can combine. A new member needs the next free bit,
    /// 0x10.
    /// </summary>
    Payment = 0x8,
}

#endregion
