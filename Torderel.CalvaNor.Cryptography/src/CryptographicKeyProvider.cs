using System;
using Torderel.CalvaNor.Cryptography.Native;

namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    ///     A class to encapsulate both different <see cref="CryptoServiceProvider" /> and <see cref="System.Security.Cryptography.CngProvider" />.
    ///     Allows switching different types in future code seamlessly and reduces the need to overload methods.
    /// </summary>
    public sealed class CryptographicKeyProvider : IEquatable<CryptographicKeyProvider>
    {
        /// <summary>
        /// Exactly one of the two fields is non-null, because both constructors are private and
        /// each rejects null. IsCng relies on this to decide which field to read.
        /// </summary>
        private readonly System.Security.Cryptography.CngProvider _cngProvider;
        private readonly CryptoServiceProvider _cryptoServiceProvider;

        /// <summary>
        /// A null CngProvider can arrive through the implicit conversion. It fails here with
        /// ArgumentNullException instead of producing a wrapper whose fields are both null.
        /// </summary>
        private CryptographicKeyProvider(System.Security.Cryptography.CngProvider cngProvider) => _cngProvider = cngProvider ?? throw new ArgumentNullException(nameof(cngProvider));

        /// <summary>
        /// A null CSP passed through the implicit conversion is rejected here for the same reason.
        /// Without the check, the wrapper would look like a CSP but throw on every property access.
        /// </summary>
        private CryptographicKeyProvider(CryptoServiceProvider cryptoServiceProvider) => _cryptoServiceProvider =
            cryptoServiceProvider ?? throw new ArgumentNullException(nameof(cryptoServiceProvider));

        /// <summary>
        ///     Gets the name of the key provider.
        /// </summary>
        public string? Provider => IsCng ? _cngProvider.Provider : _cryptoServiceProvider.Provider;

        /// <summary>
        ///     Gets the type of cryptographic service provider.
        /// </summary>
        public ProviderType ProviderType => IsCng ? ProviderType.Cng : _cryptoServiceProvider.ProviderType;

        /// <summary>
        ///     Gets a value indicating whether this key provider is a CNG provider.
        /// </summary>
        public bool IsCng => _cngProvider != null;

        /// <summary>
        ///     Implicitly wraps a CNG provider as a key provider.
        /// </summary>
        /// <param name="provider"> The underlying CNG provider. </param>
        public static implicit operator CryptographicKeyProvider(System.Security.Cryptography.CngProvider provider) => new CryptographicKeyProvider(provider);

        /// <summary>
        ///     Implicitly wraps a CSP as a key provider.
        /// </summary>
        /// <param name="provider"> The underlying CSP. </param>
        public static implicit operator CryptographicKeyProvider(CryptoServiceProvider provider) => new CryptographicKeyProvider(provider);

        /// <summary>
        ///     Predefined CNG key providers.
        /// </summary>
        public static class Cng
        {
            /// <summary>
            ///     Microsoft software key storage provider CNG key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftSoftwareKeyStorageProvider { get; } =
                System.Security.Cryptography.CngProvider.MicrosoftSoftwareKeyStorageProvider;

            /// <summary>
            ///     Microsoft smart card key storage provider CNG key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftSmartCardKeyStorageProvider { get; } =
                System.Security.Cryptography.CngProvider.MicrosoftSmartCardKeyStorageProvider;

            /// <summary>
            ///     Microsoft platform cryptographic provider CNG key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftPlatformCryptoProvider { get; } =
                System.Security.Cryptography.CngProvider.MicrosoftPlatformCryptoProvider;

            /// <summary>
            ///     Microsoft passport key storage provider CNG key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftPassportKeyStorageProvider { get; } =
                new System.Security.Cryptography.CngProvider("Microsoft Passport Key Storage Provider");

            /// <summary>
            ///     Microsoft Pluton cryptographic provider CNG key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftPlutonCryptographicProvider { get; } =
                new System.Security.Cryptography.CngProvider("Microsoft Pluton Cryptographic Provider");
        }

        /// <summary>
        ///     Predefined CSP key providers
        /// </summary>
        public static class Csp
        {
            /// <summary>
            ///     Microsoft base cryptographic provider v1.0 CSP key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftBaseCryptographicProviderV10 { get; } =
                CryptoServiceProvider.MicrosoftBaseCryptographicProviderV10;

            /// <summary>
            ///     Microsoft base DSS and Diffie-Hellman cryptographic provider CSP key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftBaseDssAndDiffieHellmanCryptographicProvider { get; } =
                CryptoServiceProvider.MicrosoftBaseDssAndDiffieHellmanCryptographicProvider;

            /// <summary>
            ///     Microsoft base DSS cryptographic provider CSP key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftBaseDssCryptographicProvider { get; } =
                CryptoServiceProvider.MicrosoftBaseDssCryptographicProvider;

            /// <summary>
            ///     Microsoft base smart card crypto provider CSP key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftBaseSmartCardCryptoProvider { get; } =
                CryptoServiceProvider.MicrosoftBaseSmartCardCryptoProvider;

            /// <summary>
            ///     Microsoft DH schannel cryptographic provider CSP key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftDhSChannelCryptographicProvider { get; } =
                CryptoServiceProvider.MicrosoftDhSChannelCryptographicProvider;

            /// <summary>
            ///     Microsoft enhanced cryptographic provider v1.0 CSP key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftEnhancedCryptographicProviderV10 { get; } =
                CryptoServiceProvider.MicrosoftEnhancedCryptographicProviderV10;

            /// <summary>
            ///     Microsoft enhanced DSS and Diffie-Hellman cryptographic provider CSP key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftEnhancedDssAndDiffieHellmanCryptographicProvider { get; } =
                CryptoServiceProvider.MicrosoftEnhancedDssAndDiffieHellmanCryptographicProvider;

            /// <summary>
            ///     Microsoft enhanced RSA and AES cryptographic provider CSP key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftEnhancedRsaAndAesCryptographicProvider { get; } =
                CryptoServiceProvider.MicrosoftEnhancedRsaAndAesCryptographicProvider;

            /// <summary>
            ///     Microsoft RSA schannel cryptographic provider CSP key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftRsaSChannelCryptographicProvider { get; } =
                CryptoServiceProvider.MicrosoftRsaSChannelCryptographicProvider;

            /// <summary>
            ///     Microsoft strong cryptographic provider CSP key provider.
            /// </summary>
            public static CryptographicKeyProvider MicrosoftStrongCryptographicProvider { get; } =
                CryptoServiceProvider.MicrosoftStrongCryptographicProvider;
        }

        /// <summary>
        ///     Determines whether the specified key provider is equal to the current instance.
        /// </summary>
        /// <param name="other"> The key provider to be compared with the current instance. </param>
        /// <returns> True, if the specified key provider is equal to the current instance; otherwise, false. </returns>
        public bool Equals(CryptographicKeyProvider? other)
        {
            // Equality compares the name and the provider type, not the wrapped instance. Two
            // wrappers created separately for the same provider are therefore equal, which is how
            // the restriction and exclusion lists match providers returned by enumeration.
            if (other == null)
                return false;
            // A CNG provider and a CSP with the same name are never equal, because a CNG wrapper
            // always reports ProviderType.Cng and a CryptoServiceProvider can never hold that
            // type.
            return Provider == other.Provider && ProviderType == other.ProviderType;
        }

        /// <summary>
        /// Any object that is not a CryptographicKeyProvider, including null, compares unequal
        /// through the typed overload.
        /// </summary>
        public override bool Equals(object? obj) => Equals(obj as CryptographicKeyProvider);

        /// <summary>
        /// The hash is built from the same two fields as Equals, so equal wrappers hash alike.
        /// Multiplication binds tighter than XOR, so the result is (nameHash * 397) ^ type.
        /// </summary>
        public override int GetHashCode() => Provider!.GetHashCode() * 397 ^ (int)ProviderType;
    }
}
