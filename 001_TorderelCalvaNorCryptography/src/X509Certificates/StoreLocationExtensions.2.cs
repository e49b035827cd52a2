using System;
using X509CertificateStoreLocation = System.Security.Cryptography.X509Certificates.StoreLocation;

namespace Torderel.CalvaNor.Cryptography.X509Certificates
{
    internal static class StoreLocationExtensions
    {
        /// <summary>
        /// Only CurrentUser and LocalMachine map to a key context. Any other value throws
        /// ArgumentException.
        /// </summary>
        public static CryptographicContext ToCryptographicContext(
            this X509CertificateStoreLocation storeLocation)
        {
            switch (storeLocation)
            {
                case X509CertificateStoreLocation.CurrentUser:
                    return CryptographicContext.User;
                case X509CertificateStoreLocation.LocalMachine:
                    return CryptographicContext.Machine;
                default:
                    throw new ArgumentException($"unexpected value for {nameof(System.Security.Cryptography.X509Certificates.StoreLocation)}: {storeLocation}");
            }
        }
    }
}
