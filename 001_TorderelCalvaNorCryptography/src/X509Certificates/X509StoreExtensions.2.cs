using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

public static class X509StoreExtensions
{
    /// <summary>
    /// Collects key descriptions for every certificate in the store. Certificates whose key cannot
    /// be read with a CryptographicException are skipped, so the result can be empty.
    /// </summary>
    public static CryptographicKeyCollection GetCryptographicKeys(this X509Store store)
    {
        CryptographicKeyCollection cryptographicKeyCollection = new CryptographicKeyCollection();
        foreach (X509Certificate2 certificate in store.Certificates)
        {
            try
            {
                cryptographicKeyCollection.Add(certificate.GetCryptographicKey(store.Location));
            }
            catch (CryptographicException)
            {
            }
        }
        return cryptographicKeyCollection;
    }
}
