/*
 * Converts between StoreLocation and CryptographicContext in both directions. CurrentUser pairs
 * with User and LocalMachine with Machine. Any other value throws ArgumentException naming it.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

internal static class StoreLocationExtensions
{
    public static CryptographicContext ToCryptographicContext(this StoreLocation storeLocation)
    {
        return storeLocation switch
        {
            StoreLocation.CurrentUser => CryptographicContext.User,
            StoreLocation.LocalMachine => CryptographicContext.Machine,
            _ => throw new ArgumentException($"unexpected value for {nameof(StoreLocation)}: {storeLocation}")
        };
    }

    /// <summary>
    /// KeyCertificateLookup uses this result to pick which personal store to open.
    /// </summary>
    public static StoreLocation ToStoreLocation(this CryptographicContext cryptographicContext)
    {
        return cryptographicContext switch
        {
            CryptographicContext.User => StoreLocation.CurrentUser,
            CryptographicContext.Machine => StoreLocation.LocalMachine,
            _ => throw new ArgumentException($"unexpected value for {nameof(CryptographicContext)}: {cryptographicContext}")
        };
    }
}
