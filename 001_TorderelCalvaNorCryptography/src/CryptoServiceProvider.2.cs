#nullable enable

using System;

namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// Describes a cryptographic service provider by its name and type
/// <para>Part of the Certificate-/KeyStore-Trilogy [Generator, Store, Key]</para>
/// </summary>
public sealed class CryptoServiceProvider
{
    /// <summary>
    /// Kept for callers that still name this CSP; using it gives a compile-time warning, not an
    /// error.
    /// </summary>
    [Obsolete("Referring to the Crypto Service Provider 'TORDEREL CSP' will fail with an installed CalvaNor 6.9 or newer. CalvaNor registers a Smartcard Minidriver, so use 'CryptoServiceProvider.MicrosoftBaseSmartCardCryptoProvider' or 'CngProvider.MicrosoftSmartCardKeyStorageProvider' instead", false)]
    public static CryptoServiceProvider TorderelCsp { get; } = new CryptoServiceProvider("TORDEREL CSP", ProviderType.CSP_RSA_FULL);

    public static CryptoServiceProvider MicrosoftBaseCryptographicProviderV10 { get; } = new CryptoServiceProvider("Microsoft Base Cryptographic Provider v1.0", ProviderType.CSP_RSA_FULL);
    public static CryptoServiceProvider MicrosoftBaseDssAndDiffieHellmanCryptographicProvider { get; } = new CryptoServiceProvider("Microsoft Base DSS and Diffie-Hellman Cryptographic Provider", ProviderType.CSP_DSS_DH);
    public static CryptoServiceProvider MicrosoftBaseDssCryptographicProvider { get; } = new CryptoServiceProvider("Microsoft Base DSS Cryptographic Provider", ProviderType.CSP_DSS);
    public static CryptoServiceProvider MicrosoftBaseSmartCardCryptoProvider { get; } = new CryptoServiceProvider("Microsoft Base Smart Card Crypto Provider", ProviderType.CSP_RSA_FULL);
    public static CryptoServiceProvider MicrosoftDhSChannelCryptographicProvider { get; } = new CryptoServiceProvider("Microsoft DH SChannel Cryptographic Provider", ProviderType.CSP_DH_SCHANNEL);
    public static CryptoServiceProvider MicrosoftEnhancedCryptographicProviderV10 { get; } = new CryptoServiceProvider("Microsoft Enhanced Cryptographic Provider v1.0", ProviderType.CSP_RSA_FULL);
    public static CryptoServiceProvider MicrosoftEnhancedDssAndDiffieHellmanCryptographicProvider { get; } = new CryptoServiceProvider("Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider", ProviderType.CSP_DSS_DH);
    public static CryptoServiceProvider MicrosoftEnhancedRsaAndAesCryptographicProvider { get; } = new CryptoServiceProvider("Microsoft Enhanced RSA and AES Cryptographic Provider", ProviderType.CSP_RSA_AES);
    public static CryptoServiceProvider MicrosoftRsaSChannelCryptographicProvider { get; } = new CryptoServiceProvider("Microsoft RSA SChannel Cryptographic Provider", ProviderType.CSP_RSA_SCHANNEL);
    public static CryptoServiceProvider MicrosoftStrongCryptographicProvider { get; } = new CryptoServiceProvider("Microsoft Strong Cryptographic Provider", ProviderType.CSP_RSA_FULL);

    /// <summary>
    /// The name of the cryptographic service provider [used with the native api]
    /// </summary>
    public string Provider { get; internal set; }

    /// <summary>
    /// The type of the cryptographic service provider
    /// </summary>
    public ProviderType ProviderType { get; internal set; }

    public CryptoServiceProvider(string name, ProviderType type)
    {
        // Default marks CNG in this library, so a CSP must always carry a concrete CSP type.
        if (type == ProviderType.Default)
        {
            throw new ArgumentException($"{nameof(ProviderType)} is invalid for {nameof(CryptoServiceProvider)}: {type}");
        }

        Provider = name;
        ProviderType = type;
    }
}
