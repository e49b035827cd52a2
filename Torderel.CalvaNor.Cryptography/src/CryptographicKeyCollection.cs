using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// Represents a collection of cryptographic keys
/// </summary>
public class CryptographicKeyCollection : IReadOnlyList<CryptographicKey>
{
  /// <summary>
  /// Finds the keys matching the given key types
  /// </summary>
  /// <remarks>
  /// Picks smart card keys of the requested Torderel types by container name pattern, then by
  /// certificate issuer. The flag may combine several types.
  /// </remarks>
  public CryptographicKeyCollection FindByTorderelKeyAttribute(TorderelKeyType torderelKeyType, bool excludeHistory = false)
  {
    // This keeps only keys whose provider has both the Hardware and Removable
    // flags, since HasFlag requires every bit given.
    var removableHardwareKeys = FindByProviderAttribute(ProviderImplementation.Hardware | ProviderImplementation.Removable);

    var result = new CryptographicKeyCollection();
    // Each requested flag adds its own matches, so a key that fits two requested types is added
    // twice, and results stay grouped by type in enum order.
    foreach (TorderelKeyType enumTorderelKeyType in Enum.GetValues(typeof(TorderelKeyType)))
    {
      if (torderelKeyType.HasFlag(enumTorderelKeyType))
      {
        var fittingKeys = new CryptographicKeyCollection();

        switch (enumTorderelKeyType)
        {
          case TorderelKeyType.User:
            // With excludeHistory, only the current names match exactly, e.g. s;<id> or e;<id>;01.
            if (excludeHistory)
            {
              // for example Calvanor:s;19990437 Wallet:e;19990437;01
              fittingKeys.AddRange(removableHardwareKeys.Where(x => x.ContainerOrKeyName == $@"s;{x.Certificate.TorderelUserId}" || x.ContainerOrKeyName == $@"e;{x.Certificate.TorderelUserId};01").ToList());
            }
            else
            {
              // Without it, any name with the s; or e; prefix for the certificate's user id
              // counts, except the suffixes reserved for Elster (;23, ;21) and Payment (;24). The
              // && binds tighter than ||, so each exclusion applies only to its own prefix.
              // StartsWith can also match a longer user ID that begins with the same digits.
              fittingKeys.AddRange(removableHardwareKeys.Where(x => (x.ContainerOrKeyName.StartsWith(@$"s;{x.Certificate.TorderelUserId}") && !x.ContainerOrKeyName.EndsWith(@";23") && !x.ContainerOrKeyName.EndsWith(@";24")) || x.ContainerOrKeyName.StartsWith(@$"e;{x.Certificate.TorderelUserId}") && !x.ContainerOrKeyName.EndsWith(@";21")).ToList());
            }
            // Issuers are added one after another, so the output is ordered by issuer, and a key
            // whose issuer name matches more than one search string is added more than once.
            // validOnly false keeps expired certificates.
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL STD", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL BT", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INT", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL DAV", false));
            break;

          case TorderelKeyType.Elster:
            // Elster keys are matched by exact name: ;23 for s-keys and ;21 for e-keys.
            // for example Calvanor:s;19990437;23 Wallet:e;19990437;21
            fittingKeys.AddRange(removableHardwareKeys.Where(x => x.ContainerOrKeyName == $@"s;{x.Certificate.TorderelUserId};23" || x.ContainerOrKeyName == $@"e;{x.Certificate.TorderelUserId};21").ToList());
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL STD", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL BT", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INT", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL DAV", false));
            break;

          case TorderelKeyType.Machine:
            // Machine keys use the m; prefix with no suffix, and only the DV issuer is accepted.
            // Calvanor:m;150 Machinen-Jahreszertifikat
            fittingKeys.AddRange(removableHardwareKeys.Where(x => x.ContainerOrKeyName == $@"m;{x.Certificate.TorderelUserId}").ToList());
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL DV", false));
            break;

          case TorderelKeyType.Payment:
            // Payment keys exist only in the s; form with suffix ;24.
            // for example Calvanor:s;19990437;24
            fittingKeys.AddRange(removableHardwareKeys.Where(x => x.ContainerOrKeyName == $@"s;{x.Certificate.TorderelUserId};24").ToList());
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INS", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INM", false));
            break;
        }
      }
    }
    return result;
  }

  #region Construction

  /// <summary>
  /// The list that backs the collection; the filters return new collections and never change it.
  /// </summary>
  private List<CryptographicKey> Keys { get; }

  /// <summary>
  /// Constructor
  /// </summary>
  public CryptographicKeyCollection()
  {
    Keys = new List<CryptographicKey>();
  }

  /// <summary>
  /// Constructor
  /// </summary>
  public CryptographicKeyCollection(int capacity)
  {
    Keys = new List<CryptographicKey>(capacity);
  }

  /// <summary>
  /// Constructor
  /// </summary>
  public CryptographicKeyCollection(IEnumerable<CryptographicKey> collection)
  {
    // Each constructor copies the source, so later changes to the source list do not affect this
    // collection.
    Keys = new List<CryptographicKey>(collection);
  }

  /// <summary>
  /// Constructor
  /// </summary>
  public CryptographicKeyCollection(IList<CryptographicKey> collection)
  {
    Keys = new List<CryptographicKey>(collection);
  }

  #endregion

  #region IReadOnlyList<CryptographicKey> Members

  /// <summary>
  /// Gets the count of the items in the collection
  /// </summary>
  public int Count => Keys.Count;

  /// <summary>
  /// Adds new item to the collection
  /// </summary>
  public void Add(CryptographicKey key)
  {
    Keys.Add(key);
  }

  /// <summary>
  /// Adds new items to the collection
  /// </summary>
  public void AddRange(CryptographicKeyCollection keys)
  {
    // AddRange adds references only; no duplicates are removed.
    Keys.AddRange(keys.Keys);
  }

  /// <summary>
  /// Adds new items to the collection
  /// </summary>
  internal void AddRange(List<CryptographicKey> keys)
  {
    Keys.AddRange(keys);
  }

  /// <summary>
  /// Removes the items from the collection
  /// </summary>
  public void Clear()
  {
    Keys.Clear();
  }

  /// <summary>
  /// Gets the enumerator
  /// </summary>
  public IEnumerator<CryptographicKey> GetEnumerator()
  {
    return Keys.GetEnumerator();
  }

  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
  {
    return Keys.GetEnumerator();
  }

  /// <summary>
  /// Gets the item at the specified index
  /// </summary>
  public CryptographicKey this[int index] => Keys[index];

  #endregion

  #region Methods

  /// <summary>
  /// Finds all keys providing the given key number
  /// </summary>
  public CryptographicKeyCollection FindByKeyAttribute(KeyNumber legacyKeySpec)
  {
    // All Find and Exclude methods return new collections and leave this one unchanged.
    return new CryptographicKeyCollection(Keys.FindAll(item => item.LegacyKeySpec == legacyKeySpec));
  }

  /// <summary>
  /// Returns a collection which excludes all keys providing the given key number
  /// </summary>
  public CryptographicKeyCollection ExcludeByKeyAttribute(KeyNumber legacyKeySpec)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return !(item.LegacyKeySpec == legacyKeySpec);
    }));
  }

  /// <summary>
  /// Finds all keys within the given context
  /// </summary>
  public CryptographicKeyCollection FindByKeyAttribute(CryptographicContext context)
  {
    return new CryptographicKeyCollection(Keys.FindAll(item => item.Context == context));
  }

  /// <summary>
  /// Finds the key matching the key name (container name for CSPs)
  /// </summary>
  public CryptographicKeyCollection FindByKeyAttribute(string containerOrKeyName)
  {
    return new CryptographicKeyCollection(Keys.FindAll(item => item.ContainerOrKeyName == containerOrKeyName));
  }

  /// <summary>
  /// Returns a collection which excludes all keys within the given context
  /// </summary>
  public CryptographicKeyCollection ExcludeByKeyAttribute(CryptographicContext context)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return !(item.Context == context);
    }));
  }

  /// <summary>
  /// Finds all keys using the given key algorithm
  /// </summary>
  public CryptographicKeyCollection FindByKeyAttribute(KeyAlgorithm keyAlgorithm)
  {
    return new CryptographicKeyCollection(Keys.FindAll(item => item.KeyAlgorithm == keyAlgorithm));
  }

  /// <summary>
  /// Returns a collection which excludes all keys using the given key algorithm
  /// </summary>
  public CryptographicKeyCollection ExcludeByKeyAttribute(KeyAlgorithm keyAlgorithm)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return !(item.KeyAlgorithm == keyAlgorithm);
    }));
  }

  /// <summary>
  /// Finds all keys using the given key length
  /// </summary>
  public CryptographicKeyCollection FindByKeyAttribute(uint keyLength)
  {
    return new CryptographicKeyCollection(Keys.FindAll(item => item.KeyLength == keyLength));
  }

  /// <summary>
  /// Returns a collection which excludes all keys using the given key length
  /// </summary>
  public CryptographicKeyCollection ExcludeByKeyAttribute(uint keyLength)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return !(item.KeyLength == keyLength);
    }));
  }

  /// <summary>
  /// A null search value acts as a wildcard and matches anything; a null stored value matches only
  /// a wildcard.
  /// </summary>
  private bool _ArrayMatchesWith<T>(T[] myValue, T[] searchedValue)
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

  /// <summary>
  /// Only the exponent and modulus are compared, so keys match by public key regardless of provider
  /// or name.
  /// </summary>
  private bool _KeyMatchesWith(CryptographicKey key, PublicRSAParameters publicRsaParameters)
  {
    if (publicRsaParameters == null)
    {
      throw new ArgumentNullException(nameof(publicRsaParameters));
    }

    if (key is not RSACryptographicKey rsaCryptographicKey)
    {
      return false;
    }

    PublicRSAParameters keyRsaParameters;
    try
    {
      // Reading the public key may open the key and fail, for example for an unsupported legacy
      // key spec; such a key counts as not matching instead of failing the whole search.
      keyRsaParameters = rsaCryptographicKey.RSAPublicKey;
    }
    catch (Exception)
    {
      // legacy keyspec is not supported ... or something like this
      return false;
    }

    // The exponent and modulus must both match byte for byte; either one may be left null to
    // match everything.
    if (!this._ArrayMatchesWith(keyRsaParameters.Exponent, publicRsaParameters.Exponent))
    {
      return false;
    }

    if (!this._ArrayMatchesWith(keyRsaParameters.Modulus, publicRsaParameters.Modulus))
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Finds all keys matching the given RSA public key
  /// </summary>
  public CryptographicKeyCollection FindByKeyAttribute(PublicRSAParameters publicRsaParameters)
  {
    // A null parameter throws on the first key, but an empty collection returns empty without
    // throwing.
    return new CryptographicKeyCollection(Keys.FindAll(item => _KeyMatchesWith(item, publicRsaParameters)));

  }

  /// <summary>
  /// Returns a collection which excludes all keys matching the given RSA public key
  /// </summary>
  public CryptographicKeyCollection ExcludeByKeyAttribute(PublicRSAParameters publicRsaParameters)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return !this._KeyMatchesWith(item, publicRsaParameters);
    }));
  }

  /// <summary>
  /// Finds all keys matching the given provider type
  /// </summary>
  public CryptographicKeyCollection FindByProviderAttribute(ProviderType providerType)
  {
    return new CryptographicKeyCollection(Keys.FindAll(item => item.Provider.Type == providerType));
  }

  /// <summary>
  /// Returns a collection which excludes all keys matching the given provider type
  /// </summary>
  public CryptographicKeyCollection ExcludeByProviderAttribute(ProviderType providerType)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return !(item.Provider.Type == providerType);
    }));
  }

  /// <summary>
  /// Finds all keys matching the given CNG provider
  /// </summary>
  public CryptographicKeyCollection FindByProviderAttribute(CngProvider provider)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return item.Provider.Is(provider);
    }));
  }

  /// <summary>
  /// Returns a collection which excludes all keys matching the given CNG provider
  /// </summary>
  public CryptographicKeyCollection ExcludeByProviderAttribute(CngProvider provider)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return !item.Provider.Is(provider);
    }));
  }

  /// <summary>
  /// Finds all keys matching the given CSP provider
  /// </summary>
  public CryptographicKeyCollection FindByProviderAttribute(CryptoServiceProvider provider)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return item.Provider.Is(provider);
    }));
  }

  /// <summary>
  /// Returns a collection which excludes all keys matching the given CSP provider
  /// </summary>
  public CryptographicKeyCollection ExcludeByProviderAttribute(CryptoServiceProvider provider)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return !item.Provider.Is(provider);
    }));
  }

  /// <summary>
  /// Finds all keys using the provider with the given implementation flags
  /// </summary>
  public CryptographicKeyCollection FindByProviderAttribute(ProviderImplementation implementationFlags)
  {
    // HasFlag needs all given bits, so a combined value matches only providers with every one of
    // them, and None matches every key.
    return new CryptographicKeyCollection(Keys.FindAll(item => item.Provider.Implementation.HasFlag(implementationFlags)));
  }

  /// <summary>
  /// Returns a collection which excludes all keys using the provider with the given implementation flags
  /// </summary>
  public CryptographicKeyCollection ExcludeByProviderAttribute(ProviderImplementation implementationFlags)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return !item.Provider.Implementation.HasFlag(implementationFlags);
    }));
  }

  /// <summary>
  /// Finds certificates from the keys matching the given criteria
  /// </summary>
  public CryptographicKeyCollection FindByCertificateAttribute(X509FindType findType, object findValue, bool validOnly)
  {
    return new CryptographicKeyCollection(Keys.FindAll(item => item.Certificate.HasAttribute(findType, findValue, validOnly)));
  }

  /// <summary>
  /// Finds certificates from the keys that don't match the given criteria
  /// </summary>
  public CryptographicKeyCollection ExcludeByCertificateAttribute(X509FindType findType, object findValue, bool validOnly)
  {
    return new CryptographicKeyCollection(Keys.FindAll(delegate(CryptographicKey item)
    {
      return !item.Certificate.HasAttribute(findType, findValue, validOnly);
    }));
  }

  #endregion
}
