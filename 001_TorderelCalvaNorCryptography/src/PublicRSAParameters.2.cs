using System.Diagnostics.CodeAnalysis;

namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    /// Actual public key parameters of an RSA algorithm.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class PublicRSAParameters
    {
        /// <summary>
        /// Gets the modulus.
        /// </summary>
        public byte[]? Modulus { get; set; }

        /// <summary>
        /// Gets the exponent.
        /// </summary>
        public byte[]? Exponent { get; set; }
    }
}
