using System;

namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    /// Enumeration of different types of Torderel certificates  
    /// </summary>
    [Flags]
    public enum TorderelKeyType
    {
        /// <summary>
        /// Not a TORDEREL key --> User
        /// </summary>
        User = 1,

        /// <summary>
        /// ELSTER key
        /// </summary>
        Elster = 2,

        /// <summary>
        /// Machine key
        /// </summary>
        Machine = 4,

        /// <summary>
        /// Payment key
        /// </summary>
        Payment = 8
    }
}
