using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography;

#pragma warning disable CS1591
/// <summary>
/// Represents a cryptographic key
/// Generic wrapper of CryptoKeys and CngKeys
/// <para>Part of the Certificate-/KeyStore-Trilogy [Generator, Store, Key]</para>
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
  /// The legacy key number, if the key still supports it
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
  /// Create a CryptographicKey based on it's propertie. Do all the transformation to just provide the most specific class type.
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
    // The certificate info is always built, even when the certificate is null, so Certificate
    // is never null on keys made here.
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
    // This changes only the recorded provider name and type; the key itself is not moved.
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
