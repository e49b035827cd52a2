using Torderel.CalvaNor.Cryptography.Native;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

public static class X509StoreExtensions
{
    /// <summary>
    /// Certificates whose key cannot be read throw CryptographicException and are skipped, so the
    /// result may hold fewer keys than the store has certificates. Other exceptions still
    /// propagate.
    /// Collects key descriptions for every certificate in the store; the result can be empty.
    /// </summary>
    public static CryptographicKeyCollection GetCryptographicKeys(this X509Store store)
    {
        var cryptographicKeyCollection = new CryptographicKeyCollection();

        foreach (var certificate in store.Certificates)
        {
            try
            {
                // store.Location is passed so the key context matches where the store is.
                cryptographicKeyCollection.Add(certificate.GetCryptographicKey(store.Location));
            }
            catch (CryptographicException)
            {
                // ignored
            }
        }

        return cryptographicKeyCollection;
    }
}
