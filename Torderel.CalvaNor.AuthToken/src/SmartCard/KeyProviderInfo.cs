/*
 * Holds a certificate key's container name, provider name and type, and key spec.
 */
namespace Torderel.CalvaNor.AuthToken.SmartCard
{
    internal class KeyProviderInfo
    {
        public string? KeyContainerName { get; set; }
        public string? ProviderName { get; set; }
        public uint ProviderType { get; set; }
        public KeyNumber KeySpec { get; set; }
    }
}
