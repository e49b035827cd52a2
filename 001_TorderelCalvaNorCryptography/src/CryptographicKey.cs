using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography;

#pragma warning disable CS1591
/// <summary>
/// Represents a cryptographic key
/// </summary>
public class CryptographicKey
{
  #region Properties

  /// <summary>
  /// Gets cryptographic context the key is within
  /// </summary>
  public CryptographicContext Context { get; internal set; }

  /// <summary>
  /// Gets the key name (e.g. e;dddddddd;dd) or CryptAPI container name (e.g. cc225b5d-3f24-4e50-b233-4b2062a0b04d)
  /// </summary>
  public string ContainerOrKeyName { get; internal set; }

  /// <summary>
  /// Gets the key number (LegacyKeySpec)
  /// </summary>
  public KeyNumber LegacyKeySpec { get; internal set; }

  /// <summary>
  /// Gets the key algorithm
  /// </summary>
  public KeyAlgorithm KeyAlgorithm { get; internal set; }

  /// <summary>
  /// Gets the key length
  /// </summary>
  public uint KeyLength { get; internal set; }

  /// <summary>
  /// Gets the cryptographic service provider information
  /// </summary>
  public ProviderInfo Provider { get; }

  /// <summary>
  /// Gets the X509Certificate2 related to this key
  /// </summary>
  public X509Certificate2Info Certificate { get; private set; }

  /// <summary>
  /// Gets the RSA public key
  /// </summary>
  public virtual PublicRSAParameters RSAPublicKey { get; protected set; }

  #endregion

  #region Methods

  /// <summary>
  /// Context, provider and certificate info are stored as given; only the name is validated, and a
  /// null or empty name throws.
  /// </summary>
  internal CryptographicKey(
    CryptographicContext context,
    string containerOrKeyName,
    KeyNumber legacyKeySpec,
    KeyAlgorithm keyAlgorithm,
    uint keyLength,
    ProviderInfo providerInfo,
    X509Certificate2Info certificateInfo)
  {
    ArgumentException.ThrowIfNullOrEmpty(containerOrKeyName);

    this.Context = context;
    this.ContainerOrKeyName = containerOrKeyName;
    this.LegacyKeySpec = legacyKeySpec;
    this.KeyAlgorithm = keyAlgorithm;
    this.KeyLength = keyLength;
    this.Provider = providerInfo;
    this.Certificate = certificateInfo;
  }

  /// <summary>
  /// RSA keys are returned as RSACryptographicKey so GetRSA and RSAPublicKey are available; all
  /// other algorithms use the base type.
  /// </summary>
  internal static CryptographicKey Create(
    CryptographicContext context,
    string providerName,
    ProviderType providerType,
    string containerOrKeyName,
    KeyNumber legacyKeySpec,
    KeyAlgorithm keyAlgorithm,
    ProviderImplementation implementationFlags,
    uint keyLength,
    X509Certificate2 certificate)
  {
    var cryptographicKey = new CryptographicKey(context, containerOrKeyName, legacyKeySpec, keyAlgorithm,
      keyLength, new ProviderInfo(providerName, providerType, implementationFlags), new X509Certificate2Info(certificate));
    return keyAlgorithm == KeyAlgorithm.Rsa ? new RSACryptographicKey(cryptographicKey) : cryptographicKey;
  }


  /// <summary>
  /// Returns an <see cref="RSA"/> algorithm for this key
  /// </summary>
  public virtual RSA GetRSA(SilentMode silentMode)
  {
    // Only the RSA subtype overrides this; the base type always throws.
    throw new InvalidOperationException("this key is not supposed to create a RSA algorithm");
  }

  /// <summary>
  /// Changes the provider of this key to the given CNG provider
  /// </summary>
  public void ChangeProvider(CngProvider provider)
  {
    // Mutates the shared ProviderInfo in place, so every holder of this key sees the new provider.
    this.Provider.Type = ProviderType.Cng;
    this.Provider.Name = provider.Provider;
  }

  /// <summary>
  /// Changes the provider of this key to the given CSP provider
  /// </summary>
  public void ChangeProvider(CryptoServiceProvider provider)
  {
    this.Provider.Type = provider.ProviderType;
    this.Provider.Name = provider.Provider;
  }

  #endregion
}

/// <summary>
/// Represents a collection of cryptographic keys
/// </summary>
public class CryptographicKeyCollection : IReadOnlyList<CryptographicKey>
{
  /// <summary>
  /// Finds the keys matching the given key types
  /// </summary>
  public CryptographicKeyCollection FindByTorderelKeyAttribute(TorderelKeyType torderelKeyType, bool excludeHistory = false)
  {
    // Despite the name, this keeps only keys whose provider has both the Hardware and Removable
    // flags, since HasFlag requires every bit given.
    var softwareKeyCollection = FindByProviderAttribute(ProviderImplementation.Hardware | ProviderImplementation.Removable);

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
              fittingKeys.AddRange(softwareKeyCollection.Where(x => x.ContainerOrKeyName == $@"s;{x.Certificate.TorderelUserId}" || x.ContainerOrKeyName == $@"e;{x.Certificate.TorderelUserId};01").ToList());
            }
            else
            {
              // Without it, any name with the s; or e; prefix for the certificate's user id
              // counts, except the suffixes reserved for Elster (;23, ;21) and Payment (;24). The
              // && binds tighter than ||, so each exclusion applies only to its own prefix.
              fittingKeys.AddRange(softwareKeyCollection.Where(x => (x.ContainerOrKeyName.StartsWith(@$"s;{x.Certificate.TorderelUserId}") && !x.ContainerOrKeyName.EndsWith(@";23") && !x.ContainerOrKeyName.EndsWith(@";24")) || x.ContainerOrKeyName.StartsWith(@$"e;{x.Certificate.TorderelUserId}") && !x.ContainerOrKeyName.EndsWith(@";21")).ToList());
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
            fittingKeys.AddRange(softwareKeyCollection.Where(x => x.ContainerOrKeyName == $@"s;{x.Certificate.TorderelUserId};23" || x.ContainerOrKeyName == $@"e;{x.Certificate.TorderelUserId};21").ToList());
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL STD", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL BT", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INT", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL DAV", false));
            break;

          case TorderelKeyType.Machine:
            // Machine keys use the m; prefix with no suffix, and only the DV issuer is accepted.
            fittingKeys.AddRange(softwareKeyCollection.Where(x => x.ContainerOrKeyName == $@"m;{x.Certificate.TorderelUserId}").ToList());
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL DV", false));
            break;

          case TorderelKeyType.Payment:
            // Payment keys exist only in the s; form with suffix ;24.
            fittingKeys.AddRange(softwareKeyCollection.Where(x => x.ContainerOrKeyName == $@"s;{x.Certificate.TorderelUserId};24").ToList());
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INS", false));
            result.AddRange(fittingKeys.FindByCertificateAttribute(X509FindType.FindByIssuerName, "CA TORDEREL INM", false));
            break;
        }
      }
    }
    return result;
  }

  #region Construction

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
    if (searchedValue == null)
    {
      return true;
    }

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
