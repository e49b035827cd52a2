namespace Torderel.CalvaNor.AuthToken.SmartCard
{
    /// <summary>
    /// Defines a set of context properties
    /// </summary>
    internal enum CertificateContextProperties : uint
    {
        /// <remarks>
        /// Set this property to receive a <see cref="CryptKeyProvInfo"/>
        /// </remarks>
        CertKeyProvInfoPropId = 0x00000002,
    }
}
