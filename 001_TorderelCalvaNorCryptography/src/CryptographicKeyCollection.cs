namespace Torderel.CalvaNor.Cryptography;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// A collection of cryptographic keys that can be filtered by their attributes
/// </summary>
public class CryptographicKeyCollection : IReadOnlyList<CryptographicKey>
{
    /// <summary>
    /// Picks smart card keys of the requested Torderel types by container name pattern, then by
    /// certificate issuer. The flag may combine several types.
    /// </summary>
    public CryptographicKeyCollection FindByTorderelKeyAttribute(TorderelKeyType torderelKeyType, bool excludeHistory = false)
    {
        // Only keys whose provider has both the Hardware and Removable flags take part.
        var keys = FindByProviderAttribute(ProviderImplementation.Hardware | ProviderImplementation.Removable);
        var returnValue = new CryptographicKeyCollection();

        // Goes through every enum value and keeps those contained in the requested flags.
        foreach (var eachTorderelKeyType in Enum.GetValues<TorderelKeyType>())
        {
            if (!torderelKeyType.HasFlag(eachTorderelKeyType))
            {
                continue;
            }

            var keysByUserType = new CryptographicKeyCollection();

            switch (eachTorderelKeyType)
            {
                // A combined User | Elster enum value is skipped here, since User and Elster are
                // each handled as single flags.
                case TorderelKeyType.User | TorderelKeyType.Elster:
                    continue;

                case TorderelKeyType.User:
                    if (excludeHistory)
                    {
                        // for example Calvanor:s;19990437 Wallet:e;19990437;01
                        keysByUserType.AddRange(keys.Where(x => x.ContainerName == $"s;{x.Certificate!.TorderelUserId}" ||
                                                                x.ContainerName == $"e;{x.Certificate!.TorderelUserId};01").ToList());
                    }
                    else
                    {
                        // With history, any container starting with the user's prefix counts,
                        // except the Elster (;23, ;21) and payment (;24) suffixes. StartsWith can
                        // also match a longer user ID that begins with the same digits.
                        keysByUserType.AddRange(keys.Where(x => (x.ContainerName.StartsWith($"s;{x.Certificate!.TorderelUserId}") &&
                                                                 !x.ContainerName.EndsWith(";23") &&
                                                                 !x.ContainerName.EndsWith(";24")) ||
                                                                (x.ContainerName.StartsWith($"e;{x.Certificate!.TorderelUserId}") &&
                                                                 !x.ContainerName.EndsWith(";21"))).ToList());
                    }

                    // A key is added once for each issuer filter it matches; issuer names are
                    // matched as substrings, so a key can be added more than once when one issuer
                    // name contains another.
                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL STD", false));
                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL BT", false));
                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INT", false));
                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL DAV", false));
                    continue;

                case TorderelKeyType.Elster:
                    keysByUserType.AddRange(keys.Where(x => // for example Calvanor:s;19990437;23 Wallet:e;19990437;21
                        x.ContainerName == $"s;{x.Certificate!.TorderelUserId};23" ||
                        x.ContainerName == $"e;{x.Certificate!.TorderelUserId};21").ToList());

                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL STD", false));
                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL BT", false));
                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INT", false));
                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL DAV", false));
                    continue;

                case TorderelKeyType.Machine:
                    // Machine keys use the m; prefix and must come from the DV issuer.
                    keysByUserType.AddRange(keys.Where(x => x.ContainerName == $"m;{x.Certificate!.TorderelUserId}").ToList()); //Calvanor:m;150 Machinen-Jahreszertifikat
                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL DV", false));
                    continue;

                case TorderelKeyType.Payment:
                    keysByUserType.AddRange(keys.Where(x => // for example Calvanor:s;19990437;24
                        x.ContainerName == $"s;{x.Certificate!.TorderelUserId};24").ToList());
                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INS", false));
                    returnValue.AddRange(keysByUserType.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INM", false));
                    // Behaves the same as continue, since this is the last statement of the loop
                    // body.
                    break;

                default:
                    continue;
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByKeyAttribute(KeyNumber legacyKeySpec) => new CryptographicKeyCollection(Keys.FindAll(item => item.LegacyKeySpec == legacyKeySpec));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection ExcludeByKeyAttribute(KeyNumber legacyKeySpec) => new CryptographicKeyCollection(Keys.FindAll(item => item.LegacyKeySpec != legacyKeySpec));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByKeyAttribute(CryptographicContext context) => new CryptographicKeyCollection(Keys.FindAll(item => item.Context == context));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByKeyAttribute(string containerName) => new CryptographicKeyCollection(Keys.FindAll(item => item.ContainerName == containerName));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection ExcludeByKeyAttribute(CryptographicContext context) => new CryptographicKeyCollection(Keys.FindAll(item => item.Context != context));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByKeyAttribute(KeyAlgorithm keyAlgorithm) => new CryptographicKeyCollection(Keys.FindAll(item => item.KeyAlgorithm == keyAlgorithm));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection ExcludeByKeyAttribute(KeyAlgorithm keyAlgorithm) => new CryptographicKeyCollection(Keys.FindAll(item => item.KeyAlgorithm != keyAlgorithm));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByKeyAttribute(uint keyLength) => new CryptographicKeyCollection(Keys.FindAll(item => item.KeyLength == keyLength));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection ExcludeByKeyAttribute(uint keyLength) => new CryptographicKeyCollection(Keys.FindAll(item => item.KeyLength != keyLength));

    /// <summary>
    /// A null search value means "no constraint" and matches anything; a null own value only
    /// matches a null search value.
    /// </summary>
    private bool _ArrayMatchesWith<T>(T[]? myValue, T[]? searchedValue)
    {
        // searchParameter is empty -> found everything
        if (searchedValue == null)
        {
            return true;
        }

        // internal array is empty, but searchValue contains something
        if (myValue == null)
        {
            return false;
        }

        return myValue.SequenceEqual(searchedValue);
    }

    private bool _KeyMatchesWith(CryptographicKey key, PublicRSAParameters publicRsaParameters)
    {
        // A null search argument throws for every item, so the filter methods throw when they are
        // called with null.
        if (publicRsaParameters == null)
        {
            throw new ArgumentNullException(nameof(publicRsaParameters));
        }

        if (key is not RSACryptographicKey rSACryptographicKey)
        {
            return false;
        }

        PublicRSAParameters currentValues;

        // Reading the public key may touch the provider or card; any failure counts as no match
        // and is not passed on.
        try
        {
            currentValues = rSACryptographicKey.RSAPublicKey!;
        }
        catch (Exception)
        {
            return false;
        }

        // The exponent and modulus must both match byte for byte; either one may be left null to
        // match everything.
        if (!_ArrayMatchesWith(currentValues.Exponent, publicRsaParameters.Exponent))
        {
            return false;
        }

        if (!_ArrayMatchesWith(currentValues.Modulus, publicRsaParameters.Modulus))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByKeyAttribute(PublicRSAParameters publicRsaParameters) => new CryptographicKeyCollection(Keys.FindAll(item => _KeyMatchesWith(item, publicRsaParameters)));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection ExcludeByKeyAttribute(PublicRSAParameters publicRsaParameters) => new CryptographicKeyCollection(Keys.FindAll(item => !_KeyMatchesWith(item, publicRsaParameters)));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByProviderAttribute(ProviderType providerType) => new CryptographicKeyCollection(Keys.FindAll(item => item.Provider.Type == providerType));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection ExcludeByProviderAttribute(ProviderType providerType) => new CryptographicKeyCollection(Keys.FindAll(item => item.Provider.Type != providerType));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByProviderAttribute(CngProvider provider) => new CryptographicKeyCollection(Keys.FindAll(item => item.Provider.Is(provider)));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection ExcludeByProviderAttribute(CngProvider provider) => new CryptographicKeyCollection(Keys.FindAll(item => !item.Provider.Is(provider)));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByProviderAttribute(CryptoServiceProvider provider) => new CryptographicKeyCollection(Keys.FindAll(item => item.Provider.Is(provider)));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection ExcludeByProviderAttribute(CryptoServiceProvider provider) => new CryptographicKeyCollection(Keys.FindAll(item => !item.Provider.Is(provider)));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByProviderAttribute(ProviderImplementation implementationFlags) => new CryptographicKeyCollection(Keys.FindAll(item => item.Provider.Implementation.HasFlag(implementationFlags)));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection ExcludeByProviderAttribute(ProviderImplementation implementationFlags) => new CryptographicKeyCollection(Keys.FindAll(item => !item.Provider.Implementation.HasFlag(implementationFlags)));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection FindByCertificateAttribute(X509FindType findType, object findValue, bool validOnly) => new CryptographicKeyCollection(Keys.FindAll(item => item.Certificate!.HasAttribute(findType, findValue, validOnly)));

    /// <summary>
    /// Provides a subset of the CryptographicKeyCollection with an attribute filter applied
    /// </summary>
    public CryptographicKeyCollection ExcludeByCertificateAttribute(X509FindType findType, object findValue, bool validOnly) => new CryptographicKeyCollection(Keys.FindAll(item => !item.Certificate!.HasAttribute(findType, findValue, validOnly)));

    /// <summary>
    /// The list that backs the collection; the filters return new collections and never change it.
    /// </summary>
    private List<CryptographicKey> Keys { get; }

    /// <summary>
    /// Gets the number of elements in the collection.
    /// </summary>
    public int Count => Keys.Count;

    /// <summary>
    /// Adds a key to the collection.
    /// </summary>
    public void Add(CryptographicKey key) => Keys.Add(key);

    /// <summary>
    /// Adds a list of keys to the collection.
    /// </summary>
    public void AddRange(CryptographicKeyCollection keys) => Keys.AddRange(keys.Keys);

    internal void AddRange(List<CryptographicKey> keys) => Keys.AddRange(keys);

    /// <summary>
    /// Clears the collection.
    /// </summary>
    public void Clear() => Keys.Clear();

    /// <summary>
    /// Returns an enumerator that iterates through the collection.
    /// </summary>
    public IEnumerator<CryptographicKey> GetEnumerator() => Keys.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => Keys.GetEnumerator();

    /// <summary>
    /// Gets the element at the specified index.
    /// </summary>
    public CryptographicKey this[int index] => Keys[index];

    // Constructors //
    public CryptographicKeyCollection() => Keys = new List<CryptographicKey>();

    public CryptographicKeyCollection(int capacity) => Keys = new List<CryptographicKey>(capacity);

    /// <summary>
    /// Copies the items, so later changes to the source do not affect this collection.
    /// </summary>
    public CryptographicKeyCollection(IEnumerable<CryptographicKey> collection) => Keys = new List<CryptographicKey>(collection);

    public CryptographicKeyCollection(IList<CryptographicKey> collection) => Keys = new List<CryptographicKey>(collection);
}
