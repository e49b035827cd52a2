namespace Torderel.CalvaNor.AuthToken.SmartCard
{
    /// <summary>
    /// Key specification of a certificate's private key.
    /// </summary>
    internal enum KeyNumber
    {
        /// <remarks>
        /// Undefined, always garbage.
        /// </remarks>
        Unknown = 0,
        /// <summary>
        /// Key used for key exchange.
        /// </summary>
        Exchange = 1,
        /// <summary>
        /// Key used for signing.
        /// </summary>
        Signature = 2,
    }
}
