using System;

namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    ///     Represents an abstraction of a crypto service provider.
    ///     <para>Part of the Certificate-/KeyStore-Trilogy [Generator, Store, Key]</para>
    /// </summary>
    public sealed class CryptoServiceProvider
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="CryptoServiceProvider" /> class.
        /// </summary>
        /// <param name="name"> The name of the crypto service provider. </param>
        /// <param name="type"> The type of the crypto service provider. </param>
        /// <exception cref="ArgumentException"> <paramref name="type" /> is invalid. </exception>
        public CryptoServiceProvider(string? name, ProviderType type)
        {
            // The Cng type is reserved for the CNG wrapper. Allowing it here would make a CSP
            // indistinguishable from a CNG provider in equality and in the type filters.
            if (type == ProviderType.Cng)
                throw new ArgumentException($"{nameof(ProviderType)} is invalid for {nameof(CryptoServiceProvider)}: {type}");

            // The name may be null. It is stored as given and compared as given by
            // CryptographicKeyProvider equality.
            Provider = name;
            // The setters are internal, so code inside this assembly can change the name and type
            // after construction. Doing so on a shared predefined instance changes the result for
            // every holder of that instance.
            ProviderType = type;
        }

        /// <summary>
        ///     Gets the name of the crypto service provider.
        ///     The name of the cryptographic service provider [used with the native api]
        /// </summary>
        public string? Provider { get; internal set; }

        /// <summary>
        ///     Gets the type of the crypto service provider.
        /// </summary>
        public ProviderType ProviderType { get; internal set; }

        /// <summary>
        ///     Gets the TORDEREL CSP.
        /// </summary>
        /// <remarks>
        ///     Referring to this csp will fail, if the user has registered a new CalvaNor (since 6.9), because CalvaNor registers
        ///     as Smartcard Minidriver now. Please use CryptoServiceProvider.MicrosoftBaseSmartCardCryptoProvider or
        ///     CngProvider.MicrosoftSmartCardKeyStorageProvider instead.
        ///     Kept for callers that still name this CSP; using it gives a compile-time warning, not an
        ///     error.
        /// </remarks>
        [Obsolete(
            "Referring to the Crypto Service Provider 'TORDEREL CSP' will fail with an installed CalvaNor 6.9 or newer. " +
            "CalvaNor registers a Smartcard Minidriver, so use 'CryptoServiceProvider.MicrosoftBaseSmartCardCryptoProvider'" +
            " or 'CngProvider.MicrosoftSmartCardKeyStorageProvider' instead", false)]
        public static CryptoServiceProvider TorderelCsp { get; } =
            new CryptoServiceProvider("TORDEREL CSP", ProviderType.CspRsaFull);

        /// <summary>
        ///     Gets the Microsoft base cryptographic provider v1.0 CSP.
        /// </summary>
        public static CryptoServiceProvider MicrosoftBaseCryptographicProviderV10 { get; } = new CryptoServiceProvider(
            "Microsoft Base Cryptographic Provider v1.0",
            ProviderType.CspRsaFull);

        /// <summary>
        ///     Gets the Microsoft base DSS and Diffie-Hellman cryptographic provider CSP.
        /// </summary>
        public static CryptoServiceProvider MicrosoftBaseDssAndDiffieHellmanCryptographicProvider { get; } =
            new CryptoServiceProvider(
                "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider",
                ProviderType.CspDssDh);

        /// <summary>
        ///     Gets the Microsoft base DSS cryptographic provider CSP.
        /// </summary>
        public static CryptoServiceProvider MicrosoftBaseDssCryptographicProvider { get; } = new CryptoServiceProvider(
            "Microsoft Base DSS Cryptographic Provider",
            ProviderType.CspDss);

        /// <summary>
        ///     Gets the Microsoft base smart card crypto provider CSP.
        /// </summary>
        public static CryptoServiceProvider MicrosoftBaseSmartCardCryptoProvider { get; } = new CryptoServiceProvider(
            "Microsoft Base Smart Card Crypto Provider",
            ProviderType.CspRsaFull);

        /// <summary>
        ///     Gets the Microsoft DH schannel cryptographic provider CSP.
        /// </summary>
        public static CryptoServiceProvider MicrosoftDhSChannelCryptographicProvider { get; } =
            new CryptoServiceProvider("Microsoft DH SChannel Cryptographic Provider", ProviderType.CspDhSchannel);

        /// <summary>
        ///     Gets the Microsoft enhanced cryptographic provider v1.0 CSP.
        /// </summary>
        public static CryptoServiceProvider MicrosoftEnhancedCryptographicProviderV10 { get; } =
            new CryptoServiceProvider("Microsoft Enhanced Cryptographic Provider v1.0", ProviderType.CspRsaFull);

        /// <summary>
        ///     Gets the Microsoft enhanced DSS and Diffie-Hellman cryptographic provider CSP.
        /// </summary>
        public static CryptoServiceProvider MicrosoftEnhancedDssAndDiffieHellmanCryptographicProvider { get; } =
            new CryptoServiceProvider(
                "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider",
                ProviderType.CspDssDh);

        /// <summary>
        ///     Gets the Microsoft enhanced RSA and AES cryptographic provider CSP.
        /// </summary>
        public static CryptoServiceProvider MicrosoftEnhancedRsaAndAesCryptographicProvider { get; } =
            new CryptoServiceProvider(
                "Microsoft Enhanced RSA and AES Cryptographic Provider",
                ProviderType.CspRsaAes);

        /// <summary>
        ///     Gets the Microsoft RSA schannel cryptographic provider CSP.
        /// </summary>
        public static CryptoServiceProvider MicrosoftRsaSChannelCryptographicProvider { get; } = new CryptoServiceProvider(
            "Microsoft RSA SChannel Cryptographic Provider",
            ProviderType.CspRsaSchannel);

        /// <summary>
        ///     Gets the Microsoft strong cryptographic provider CSP.
        /// </summary>
        public static CryptoServiceProvider MicrosoftStrongCryptographicProvider { get; } = new CryptoServiceProvider(
            "Microsoft Strong Cryptographic Provider",
            ProviderType.CspRsaFull);
    }
}
