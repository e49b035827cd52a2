using System;

namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    /// Enumeration of different types of Torderel certificates  
    /// The key types available in TORDEREL.
    /// </summary>
    [Flags]
    public enum TorderelKeyType
    {
        /// <summary>
        /// Not a TORDEREL key --> User
        /// The key has the user scope.
        /// </summary>
        User = 1,

        /// <summary>
        /// ELSTER key
        /// The key is part of the ELSTER scenario.
        /// </summary>
        Elster = 2,

        /// <summary>
        /// Machine key
        /// The key has the machine scope.
        /// Behind this scenario stands a hardware key  (see <see cref="ProviderType.CspRsaFull"/>)
        /// </summary>
        Machine = 4,

        /// <summary>
        /// Payment key
        /// Each value is a single bit so that kinds can combine. A new member needs the next free bit,
        /// 0x10.
        /// </summary>
        Payment = 8
    }
}
