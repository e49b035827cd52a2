namespace Torderel.CalvaNor.Cryptography;

using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Generic wrapper of CryptoKeys and CngKeys
/// <para>Part of the Certificate-/KeyStore-Trilogy [Generator, Store, Key]</para>
/// </summary>
public class CryptographicKey
{
    /// <summary>
    /// The crypto store context that holds the key
    /// </summary>
    public CryptographicContext Context { get; internal set; }

    /// <summary>
    /// The name of the smartcards key container
    /// </summary>
    public string ContainerName { get; set; }

    /// <summary>
    /// The legacy key number, if the key still supports it
    /// </summary>
    public KeyNumber LegacyKeySpec { get; internal set; }

    /// <summary>
    /// The algorithm of the key
    /// </summary>
    public KeyAlgorithm KeyAlgorithm { get; internal set; }

    /// <summary>
    /// The key size
    /// </summary>
    public uint KeyLength { get; internal set; }

    /// <summary>
    /// The details of the cryptographic service provider
    /// </summary>
    public ProviderInfo Provider { get; }

    /// <summary>
    /// Its X509Certificate2 attributes
    /// </summary>
    public X509Certificate2Info? Certificate { get; private set; }

    /// <summary>
    /// Its RSA public key
    /// </summary>
    public PublicRSAParameters? RSAPublicKey { get; protected set; }

    // Constructors, Factory methods and Getter//
    /// <summary>
    /// internal constructor
    /// </summary>
    internal CryptographicKey(CryptographicContext context, string containerName, KeyNumber legacyKeySpec, KeyAlgorithm keyAlgorithm, uint keyLength, ProviderInfo providerInfo, X509Certificate2Info? certificateInfo)
    {
        Context = context;
        ContainerName = containerName;
        LegacyKeySpec = legacyKeySpec;
        KeyAlgorithm = keyAlgorithm;
        KeyLength = keyLength;
        Provider = providerInfo;
        Certificate = certificateInfo;
    }

    /// <summary>
    /// Create a CryptographicKey based on it's propertie. Do all the transformation to just provide the most specific class type.
    /// </summary>
    internal static CryptographicKey Create(CryptographicContext context, string providerName, ProviderType providerType, string containerName, KeyNumber legacyKeySpec, KeyAlgorithm keyAlgorithm, ProviderImplementation implementationFlags, uint keyLength, X509Certificate2? certificate)
    {
        // The certificate info is always built, even when the certificate is null, so Certificate
        // is never null on keys made here.
        var masterKey = new CryptographicKey(context, containerName, legacyKeySpec, keyAlgorithm, keyLength, new ProviderInfo(providerName, providerType, implementationFlags), new X509Certificate2Info(certificate));

        // Wraps the key in its most specific subtype; only RSA has a subtype so far.
        switch (keyAlgorithm)
        {
            case KeyAlgorithm.RSA:
                return new RSACryptographicKey(masterKey);

            default:
                return masterKey;
        }
    }

    /// <summary>
    /// Change the provider where the key is stored to a CryptoNG provider
    /// </summary>
    public void ChangeProvider(CngProvider provider)
    {
        // This changes only the recorded provider name and type; the key itself is not moved.
        Provider.Type = ProviderType.CNG;
        Provider.Name = provider.Provider;
    }

    /// <summary>
    /// Change the provider where the key is stored
    /// </summary>
    public void ChangeProvider(CryptoServiceProvider provider)
    {
        Provider.Type = provider.ProviderType;
        Provider.Name = provider.Provider;
    }

    /// <summary>
    /// Only key subtypes that override this can produce an RSA instance; the base class always
    /// throws.
    /// </summary>
    public virtual RSA GetRSA(SilentMode silentMode) => throw new InvalidOperationException("this key is not supposed to create a RSA algorithm");
}
