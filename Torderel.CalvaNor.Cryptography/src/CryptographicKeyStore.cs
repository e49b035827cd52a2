using System;
using System.Collections.Generic;
using System.Linq;
using Torderel.CalvaNor.Cryptography.Native;

// unused values would imply API breaking changes
// ReSharper disable UnusedMethodReturnValue.Global
// ReSharper disable UnusedAutoPropertyAccessor.Global

namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    ///     A class that allows accessing the keystore of the local machine. The type of provider that is queried
    ///     can be specified as well as the maximum security context.
    ///     Generalized Crypto Key store interface to get access to available keys 
    ///     <para>Part of the Certificate-/KeyStore-Trilogy [Generator, Store, Key]</para>
    /// </summary>
    public class CryptographicKeyStore
    {
        /// <summary>
        ///     Gets a list of installed and available CSPs of the specified type.
        ///     Provide a list of regular CryptoServiceProviders available on the local system
        /// </summary>
        /// <param name="keyProviderType"> The provider type to query. </param>
        /// <returns> The queried <see cref="CryptoServiceProvider" />s. </returns>
        /// <exception cref="ArgumentException"> The <paramref name="keyProviderType" /> is invalid. </exception>
        public static List<CryptoServiceProvider> QueryCryptoServiceProviders(ProviderType keyProviderType)
        {
            // A CSP can never carry the CNG type because the CryptoServiceProvider constructor
            // throws for it. Filtering by Cng would always give an empty list, so it is rejected
            // as invalid instead.
            if (keyProviderType == ProviderType.Cng)
                throw new ArgumentException($"keyProviderType not supported: {keyProviderType}");

            // The CSPs are enumerated in full on each call and then filtered. A type with no
            // installed providers yields an empty list, not an exception.
            return QueryCryptoServiceProviders().FindAll(item => item.ProviderType == keyProviderType);
        }

        /// <summary>
        ///     Gets a list of installed and available CSPs.
        /// </summary>
        /// <returns> The queried CSPs. </returns>
        /// <exception cref="CryptographicException"> Querying the installed CSPs has failed. </exception>
        public static List<CryptoServiceProvider> QueryCryptoServiceProviders()
        {
            // The CSPs are enumerated anew on every call; nothing is cached here.
            return Crypt.EnumProviders();
        }

        /// <summary>
        ///     Gets a list of installed and available CNGs.
        ///     Provide a list of CryptoNG Providers available on the local system
        /// </summary>
        /// <returns> The queried CNGs. </returns>
        /// <exception cref="CryptographicException"> Querying the installed CNGs has failed. </exception>
        public static List<System.Security.Cryptography.CngProvider> QueryCngProviders()
        {
            // The CNG storage providers are enumerated anew on every call; nothing is cached here.
            return NCrypt.EnumStorageProviders();
        }

        /// <summary>
        ///     Gets a list of installed and available key providers.
        /// </summary>
        /// <returns> The queried key providers. </returns>
        /// <exception cref="CryptographicException"> Querying one of the installed key providers has failed. </exception>
        public static List<CryptographicKeyProvider> QueryKeyProviders()
        {
            // CNG providers come first and CSPs after them. Each one is wrapped through the
            // implicit conversions.
            var collection = new List<CryptographicKeyProvider>();

            // If either enumeration throws, the whole call fails. No partial list is returned.
            foreach (var provider in QueryCngProviders())
                collection.Add(provider);

            foreach (var provider in QueryCryptoServiceProviders())
                collection.Add(provider);

            return collection;
        }

        /// <summary>
        ///     Gets the maximum security context of the keystore.
        /// </summary>
        public CryptographicContext Context { get; }

        /// <summary>
        ///     Gets a list of keys in the current keystore.
        /// </summary>
        /// <exception cref="CryptographicException"> Querying the keys has failed. </exception>
        public CryptographicKeyCollection Keys
        {
            get
            {
                // A new collection is built and every provider is queried again on each read of
                // this property. Callers that read it repeatedly pay for the full enumeration each
                // time.
                var keys = new CryptographicKeyCollection();

                // The CNG enumeration is skipped entirely when the parameters exclude the CNG type
                // or restrict the search to CSP types. ContainsProvider would reject every CNG
                // provider anyway.
                if (Params.ContainsProviderType(ProviderType.Cng))
                    foreach (var provider in QueryCngProviders())
                        if (Params.ContainsProvider(provider))
                            try
                            {
                                // Only CryptographicException from a single provider is swallowed,
                                // so one failing provider does not hide keys from the others. Any
                                // other exception type propagates to the caller.
                                keys.AddRange(provider.QueryCryptographicKeys(Context, Params));
                            }
                            catch (System.Security.Cryptography.CryptographicException)
                            {
                                // An exception is OK, as providers may claim to have CNG capabilities,
                                // yet do not have any certified keys. As an example, 3rd party software
                                // key isolation products may claim to have TPM capabilities to protect
                                // RSA software keys from software, while using the TPM only partially.
                                // ignore errors for a single provider, because we don't want to break the entire crypto key query chain
                            }

                // The CSP enumeration always runs, even when only CNG is wanted. ContainsProvider
                // filters the results by type afterward, and a failure of the enumeration itself
                // is not caught.
                foreach (var provider in QueryCryptoServiceProviders())
                    if (Params.ContainsProvider(provider))
                        try
                        {
                            // CNG keys are added before CSP keys, so the collection is ordered by
                            // interface first.
                            keys.AddRange(provider.QueryCryptographicKeys(Context, Params));
                        }
                        catch (System.Security.Cryptography.CryptographicException)
                        {
                            // Exceptions are ignored and we continue looking at the other CSPs, as e.g.
                            // Access Denied is a common condition arising from AV software,
                            // product interference, and others.
                        }

                // The collection may be empty when no provider passes the filters or every
                // provider threw.
                return keys;
            }
        }

        /// <summary>
        ///     Gets the additional querying parameters of the keystore.
        /// </summary>
        public CryptographicKeyStoreParams Params { get; } = new CryptographicKeyStoreParams();

        /// <summary>
        ///     Creates a new keystore instance.
        /// </summary>
        /// <param name="cryptographicContext"> The maximum security context of the keystore. </param>
        /// <remarks>
        ///     Provide access to all keys that can be found within the providers available on the local system
        /// </remarks>
        public CryptographicKeyStore(CryptographicContext cryptographicContext) => Context = cryptographicContext;

        /// <summary>
        ///     Creates a new keystore instance.
        /// </summary>
        /// <param name="keyProviderType"> The type of provider that is queried. </param>
        /// <param name="cryptographicContext"> The maximum security context of the keystore. </param>
        /// <remarks>
        ///     Provides access to a list of keys that exist within the key store
        /// </remarks>
        public CryptographicKeyStore(ProviderType keyProviderType, CryptographicContext cryptographicContext) : this(
            new CryptographicKeyStoreParams(keyProviderType), cryptographicContext)
        {
        }

        /// <summary>
        ///     Creates a new keystore instance.
        /// </summary>
        /// <param name="parameters"> The additional querying parameters of the keystore. </param>
        /// <param name="cryptographicContext"> The maximum security context of the keystore. </param>
        /// <exception cref="ArgumentNullException"> <paramref name="parameters" /> is null. </exception>
        public CryptographicKeyStore(CryptographicKeyStoreParams parameters,
            CryptographicContext cryptographicContext)
        {
            // The parameters property initializer has already run by this point. This assignment
            // replaces that default instance with the one the caller supplied.
            Context = cryptographicContext;
            // Null parameters are rejected because the Keys getter calls into Params without
            // checking for null.
            Params = parameters ?? throw new ArgumentNullException(nameof(parameters));
        }

        /// <summary>
        ///     Creates a new keystore instance.
        /// </summary>
        /// <param name="cngProvider"> The only CNG provider to query. </param>
        /// <param name="cryptographicContext"> The maximum security context of the keystore. </param>
        public CryptographicKeyStore(System.Security.Cryptography.CngProvider cngProvider,
            CryptographicContext cryptographicContext) : this(new CryptographicKeyStoreParams(cngProvider),
            cryptographicContext)
        {
        }

        /// <summary>
        ///     Creates a new keystore instance.
        /// </summary>
        /// <param name="csp"> The only CSP to query. </param>
        /// <param name="cryptographicContext"> The maximum security context of the keystore. </param>
        public CryptographicKeyStore(CryptoServiceProvider csp, CryptographicContext cryptographicContext) : this(
            new CryptographicKeyStoreParams(csp), cryptographicContext)
        {
        }

        /// <summary>
        ///     Creates a new keystore instance.
        /// </summary>
        /// <param name="implementation"> The implementation type of the providers to query. </param>
        /// <param name="cryptographicContext"> The maximum security context of the keystore. </param>
        public CryptographicKeyStore(ProviderImplementation implementation, CryptographicContext cryptographicContext)
            : this(new CryptographicKeyStoreParams(implementation), cryptographicContext)
        {
        }

        /// <summary>
        ///     Creates a new keystore instance.
        /// </summary>
        /// <param name="containerOrKeyName"> The qualifier of the only key container or key to query. </param>
        /// <param name="cryptographicContext"> The maximum security context of the keystore. </param>
        public CryptographicKeyStore(string containerOrKeyName, CryptographicContext cryptographicContext)
            : this(new CryptographicKeyStoreParams(containerOrKeyName), cryptographicContext)
        {
        }
    }

    /// <summary>
    ///     A class that allows customizing queries performed by the <see cref="CryptographicKeyStore" />.
    ///     Provides providers, types and implementations of cryptographic keys which are either restricted
    ///     or excluded to be queried.
    /// </summary>
    public sealed class CryptographicKeyStoreParams
    {
        /// <summary>
        /// This combined value matches, through HasFlag, only implementations that carry both the
        /// hardware flag and the removable flag.
        /// </summary>
        private const ProviderImplementation RemovableHardwareImplementation =
            ProviderImplementation.Hardware | ProviderImplementation.Removable;

        /// <summary>
        ///     Gets the restricted crypto service providers to be queried.
        /// </summary>
        public ICollection<CryptographicKeyProvider> ProviderRestrictions { get; } =
            new List<CryptographicKeyProvider>();

        /// <summary>
        ///     Gets the excluded crypto service providers not to be queried.
        /// </summary>
        public ICollection<CryptographicKeyProvider> ProviderExclusions { get; } =
            new List<CryptographicKeyProvider>();

        /// <summary>
        ///     Gets the restricted crypto service provider types to be queried.
        /// </summary>
        public ICollection<ProviderType> ProviderTypeRestrictions { get; } = new List<ProviderType>();

        /// <summary>
        ///     Gets the excluded crypto service provider types not to be queried.
        /// </summary>
        public ICollection<ProviderType> ProviderTypeExclusions { get; } = new List<ProviderType>();

        /// <summary>
        ///     Gets the restricted crypto service provider implementations to be queried.
        /// </summary>
        public ICollection<ProviderImplementation> ProviderImplementationRestrictions { get; } =
            new List<ProviderImplementation>();

        /// <summary>
        ///     Gets the excluded crypto service provider implementations not to be queried.
        /// </summary>
        public ICollection<ProviderImplementation> ProviderImplementationExclusions { get; } =
            new List<ProviderImplementation>();

        /// <summary>
        ///     Gets the names of the restricted key containers or keys to be queried.
        /// </summary>
        public ICollection<string> ContainerOrKeyNameRestrictions { get; } = new List<string>();

        /// <summary>
        ///     Gets the names of the excluded key containers or keys not to be queried
        /// </summary>
        public ICollection<string> ContainerOrKeyNameExclusions { get; } = new List<string>();

        /// <summary>
        ///     Initializes a new instance of the <see cref="CryptographicKeyStoreParams" /> class
        ///     that ensures no restricting parameters are being used.
        /// </summary>
        public CryptographicKeyStoreParams()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="CryptographicKeyStoreParams" /> class
        ///     that initially restricts the queried crypto service providers to one restricted provider.
        /// </summary>
        /// <param name="provider"> The only crypto service provider to query. </param>
        /// <exception cref="ArgumentNullException"> <paramref name="provider" /> is null. </exception>
        public CryptographicKeyStoreParams(CryptographicKeyProvider provider) =>
            ProviderRestrictions.Add(
                provider ?? throw new ArgumentNullException(nameof(provider)));

        /// <summary>
        ///     Initializes a new instance of the <see cref="CryptographicKeyStoreParams" /> class
        ///     that initially restricts the queried crypto service provider types to one restricted
        ///     provider type.
        /// </summary>
        /// <param name="providerType"> The only crypto service provider type to query. </param>
        public CryptographicKeyStoreParams(ProviderType providerType) => ProviderTypeRestrictions.Add(providerType);

        /// <summary>
        ///     Initializes a new instance of the <see cref="CryptographicKeyStoreParams" /> class
        ///     that initially restricts the queried crypto service provider implementations to one
        ///     restricted provider implementation.
        /// </summary>
        /// <param name="implementation"> The only crypto service provider implementation to query. </param>
        public CryptographicKeyStoreParams(ProviderImplementation implementation) =>
            ProviderImplementationRestrictions.Add(implementation);

        /// <summary>
        ///     Initializes a new instance of the <see cref="CryptographicKeyStoreParams" /> class
        ///     that initially restricts the queried key containers or keys to one restricted key.
        /// </summary>
        /// <param name="containerOrKeyName"> The only container or key to query. </param>
        /// <exception cref="ArgumentNullException"> <paramref name="containerOrKeyName" /> is null. </exception>
        public CryptographicKeyStoreParams(string containerOrKeyName) => ContainerOrKeyNameRestrictions.Add(
            containerOrKeyName ?? throw new ArgumentNullException(nameof(containerOrKeyName)));

        /// <summary>
        /// Duplicate entries are allowed. They do not change any result, because matching only asks
        /// whether any entry matches.
        /// </summary>
        private CryptographicKeyStoreParams AddRestriction(IEnumerable<CryptographicKeyProvider> providers)
        {
            foreach (var provider in providers)
                ProviderRestrictions.Add(provider);

            return this;
        }

        /// <summary>
        /// Only the provider restrictions are cleared. Provider exclusions, type lists and the
        /// other lists stay as they were, so an earlier exclusion still overrides the new
        /// restriction.
        /// </summary>
        private CryptographicKeyStoreParams SetRestriction(IEnumerable<CryptographicKeyProvider> providers)
        {
            ProviderRestrictions.Clear();
            return AddRestriction(providers);
        }

        /// <summary>
        /// The exclusion lists are never cleared by any Set method. Once a provider is excluded, it
        /// stays excluded for this instance.
        /// </summary>
        private CryptographicKeyStoreParams AddExclusion(IEnumerable<CryptographicKeyProvider> providers)
        {
            foreach (var provider in providers)
                ProviderExclusions.Add(provider);

            return this;
        }

        /// <summary>
        /// Type restrictions are checked before provider restrictions in ContainsProvider.
        /// Restricting to a type that a restricted provider lacks therefore filters that provider
        /// out.
        /// </summary>
        private CryptographicKeyStoreParams AddRestriction(IEnumerable<ProviderType> providerTypes)
        {
            foreach (var providerType in providerTypes)
                ProviderTypeRestrictions.Add(providerType);

            return this;
        }

        /// <summary>
        /// Only the type restrictions are replaced; the type exclusions remain in effect.
        /// </summary>
        private CryptographicKeyStoreParams SetRestriction(IEnumerable<ProviderType> providerTypes)
        {
            ProviderTypeRestrictions.Clear();
            return AddRestriction(providerTypes);
        }

        private CryptographicKeyStoreParams AddExclusion(IEnumerable<ProviderType> providerTypes)
        {
            foreach (var providerType in providerTypes)
                ProviderTypeExclusions.Add(providerType);

            return this;
        }

        /// <summary>
        /// Restrictions are matched with HasFlag against the provider's implementation, so adding a
        /// single flag also admits providers that carry further flags.
        /// </summary>
        private CryptographicKeyStoreParams AddRestriction(ProviderImplementation implementation)
        {
            ProviderImplementationRestrictions.Add(implementation);

            return this;
        }

        /// <summary>
        /// Only the implementation restrictions are replaced; the implementation exclusions remain
        /// in effect.
        /// </summary>
        private CryptographicKeyStoreParams SetRestriction(ProviderImplementation implementation)
        {
            ProviderImplementationRestrictions.Clear();
            return AddRestriction(implementation);
        }

        /// <summary>
        /// Exclusions are matched with HasFlag. Excluding Hardware therefore also rejects an
        /// implementation of Hardware | Removable.
        /// </summary>
        private CryptographicKeyStoreParams AddExclusion(ProviderImplementation implementation)
        {
            ProviderImplementationExclusions.Add(implementation);
            return this;
        }

        /// <summary>
        ///     Adds the crypto service providers that are known to support SSL/TLS handshakes.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToSChannelKeyProviders() =>
            AddRestriction(SChannelKeyProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to support SSL/TLS handshakes
        ///     while removing all other crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToSChannelKeyProviders() =>
            SetRestriction(SChannelKeyProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to NOT support SSL/TLS handshakes.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddExclusionOfSChannelKeyProviders() =>
            AddExclusion(SChannelKeyProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to include cryptographic devices.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToDeviceKeyProviders() =>
            AddRestriction(DeviceKeyProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to include cryptographic devices
        ///     while removing all other crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToDeviceKeyProviders() =>
            SetRestriction(DeviceKeyProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to include cryptographic devices.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddExclusionOfDeviceKeyProviders() =>
            AddExclusion(DeviceKeyProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to support Windows keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToWindowsIdentityKeyProviders() =>
            AddRestriction(WindowsIdentityKeyProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to support Windows keys
        ///     while removing all other crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToWindowsIdentityKeyProviders() =>
            SetRestriction(WindowsIdentityKeyProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to NOT support Windows keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddExclusionOfWindowsIdentityKeyProviders() =>
            AddExclusion(WindowsIdentityKeyProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to support Windows Hello smart
        ///     card authentication keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToSmartCardMinidriverKeyProviders() =>
            AddRestriction(SmartCardMinidriverProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to support Windows Hello smart
        ///     card authentication keys while removing all other crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToSmartCardMinidriverKeyProviders() =>
            SetRestriction(SmartCardMinidriverProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to NOT support Windows Hello smart
        ///     card authentication keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddExclusionOfSmartCardMinidriverKeyProviders() =>
            AddExclusion(SmartCardMinidriverProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to support TORDEREL Smartcards.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToTorderelSmartcardKeyProviders() =>
            AddRestriction(TorderelSmartcardProviders);

        /// <summary>
        ///     Adds the crypto service providers that are known to support TORDEREL Smartcards while
        ///     removing all other crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToTorderelSmartcardKeyProviders() =>
            SetRestriction(TorderelSmartcardProviders);

        /// <summary>
        ///     Adds the crypto service providers that support CNG.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToCngProviderType() =>
            AddRestriction(new[] { ProviderType.Cng });

        /// <summary>
        ///     Adds the crypto service providers that support CNG while removing all other
        ///     crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToCngProviderType() =>
            SetRestriction(new[] { ProviderType.Cng });

        /// <summary>
        ///     Adds the crypto service providers that do not support CNG.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddExclusionOfCngProviderType() =>
            AddExclusion(new[] { ProviderType.Cng });

        /// <summary>
        ///     Adds the legacy crypto service providers that support CryptoAPI.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToCspProviderTypes() =>
            AddRestriction(CspProviderTypes);

        /// <summary>
        ///     Adds the legacy crypto service providers that support CryptoAPI while removing all
        ///     other crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToCspProviderTypes() =>
            SetRestriction(CspProviderTypes);

        /// <summary>
        ///     Adds the legacy crypto service providers that do not support CryptoAPI.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddExclusionOfCspProviderTypes() =>
            AddExclusion(CspProviderTypes);

        /// <summary>
        ///     Adds the crypto service providers that are known to support software-based keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToSoftwareImplementation() =>
            AddRestriction(ProviderImplementation.Software);

        /// <summary>
        ///     Adds the crypto service providers that are known to support software-based keys
        ///     while removing all other crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToSoftwareImplementation() =>
            SetRestriction(ProviderImplementation.Software);

        /// <summary>
        ///     Adds the crypto service providers that are known to NOT support software-based keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddExclusionOfSoftwareImplementation() =>
            AddExclusion(ProviderImplementation.Software);

        /// <summary>
        ///     Adds the crypto service providers that are known to support hardware-based keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToHardwareImplementation() =>
            AddRestriction(ProviderImplementation.Hardware);

        /// <summary>
        ///     Adds the crypto service providers that are known to support hardware-based keys
        ///     while removing all other crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToHardwareImplementation() =>
            SetRestriction(ProviderImplementation.Hardware);

        /// <summary>
        ///     Adds the crypto service providers that are known to NOT support hardware-based keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddExclusionOfHardwareImplementation() =>
            AddExclusion(ProviderImplementation.Hardware);

        /// <summary>
        ///     Adds the crypto service providers that are known to support removable keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToRemovableImplementation() =>
            AddRestriction(ProviderImplementation.Removable);

        /// <summary>
        ///     Adds the crypto service providers that are known to support removable keys
        ///     while removing all other crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToRemovableImplementation() =>
            SetRestriction(ProviderImplementation.Removable);

        /// <summary>
        ///     Adds the crypto service providers that are known to NOT support removable keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddExclusionOfRemovableImplementation() =>
            AddExclusion(ProviderImplementation.Removable);

        /// <summary>
        ///     Adds the crypto service providers that are known to support hardware-based removable
        ///     keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddRestrictionToRemovableHardwareImplementation() =>
            AddRestriction(RemovableHardwareImplementation);

        /// <summary>
        ///     Adds the crypto service providers that are known to support hardware-based removable
        ///     keys while removing all other crypto service providers.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams SetRestrictionToRemovableHardwareImplementation() =>
            SetRestriction(RemovableHardwareImplementation);

        /// <summary>
        ///     Adds the crypto service providers that are known to NOT support hardware-based
        ///     removable keys.
        /// </summary>
        /// <returns>
        ///     A reference to the current instance that allows chaining of calls.
        /// </returns>
        public CryptographicKeyStoreParams AddExclusionOfRemovableHardwareImplementation() =>
            AddExclusion(RemovableHardwareImplementation);

        /// <summary>
        /// An exclusion always wins over a restriction. An empty restriction list means no
        /// restriction. For example, with restrictions {A} and exclusions {A}, A is rejected, and
        /// with no restrictions and exclusions {B}, A is accepted.
        /// </summary>
        private static bool CheckRestrictionsAndExclusions<T>(
            ICollection<T> restrictions,
            ICollection<T> exclusions,
            Func<T, bool> matches)
        {
            // The exclusions are checked first, so a value that is both restricted and excluded is
            // rejected.
            if (exclusions.Any(matches))
                return false;

            // With an empty restriction list every value passes, which is why a default parameter
            // instance admits everything.
            return restrictions.Count == 0 || restrictions.Any(matches);
        }

        /// <summary>
        ///     Determines whether the current set of parameters apply to a crypto service provider
        ///     with the specified provider type.
        /// </summary>
        /// <param name="providerType"> The crypto service provider type to check for. </param>
        /// <returns>
        ///     True, if a crypto service provider of the specified type is queried by the
        ///     current set of parameters; otherwise, false.
        /// </returns>
        public bool ContainsProviderType(ProviderType providerType)
        {
            // Only exact type equality counts; provider types are not matched as flags.
            return CheckRestrictionsAndExclusions(
                ProviderTypeRestrictions,
                ProviderTypeExclusions,
                item => item == providerType);
        }

        /// <summary>
        ///     Determines whether the current set of parameters apply to a specified crypto service provider.
        /// </summary>
        /// <param name="provider"> The crypto service provider to check for. </param>
        /// <returns>
        ///     True, if the specified crypto service provider is queried by the current set of parameters;
        ///     otherwise, false.
        /// </returns>
        public bool ContainsProvider(CryptographicKeyProvider provider)
        {
            // The type filter is applied before the provider filter. A provider in
            // ProviderRestrictions is still rejected if its type is excluded or falls outside the
            // type restrictions.
            if (!ContainsProviderType(provider.ProviderType))
                return false;

            // Matching goes through CryptographicKeyProvider.Equals, that is by name and type. A
            // predefined wrapper therefore matches the separate instance produced by enumeration.
            return CheckRestrictionsAndExclusions(ProviderRestrictions, ProviderExclusions,
                item => item.Equals(provider));
        }

        /// <summary>
        ///     Determines whether the current set of parameters apply to a crypto service provider
        ///     with the specified provider implementation.
        /// </summary>
        /// <param name="implementation"> The crypto service provider implementation to check for. </param>
        /// <returns>
        ///     True, if a crypto service provider with the specified implementation type is queried
        ///     by the current set of parameters; otherwise, false.
        /// </returns>
        public bool ContainsProviderImplementation(ProviderImplementation implementation)
        {
            // The entry is the flag set that is required, not the other way round. For example, an
            // implementation of Hardware | Removable matches the entry Hardware, but an
            // implementation of Hardware alone does not match the entry Hardware | Removable.
            return CheckRestrictionsAndExclusions(ProviderImplementationRestrictions,
                ProviderImplementationExclusions,
                entry => implementation.HasFlag(entry));
        }

        /// <summary>
        ///     Determines whether the current set of parameters apply to a key container or key description
        ///     with the specified unambiguous identifier.
        /// </summary>
        /// <param name="containerOrKeyName"> The long key description of the key for which to check. </param>
        /// <returns>
        ///     True, if a cryptographic key with the specified unambiguous identifier is queried by the
        ///     current set of parameters; otherwise, false.
        /// </returns>
        public bool ContainsContainerOrKeyName(string containerOrKeyName)
        {
            // Names are compared with string equality, which is ordinal and case-sensitive. A name
            // that differs only in letter case is neither restricted nor excluded.
            return CheckRestrictionsAndExclusions(ContainerOrKeyNameRestrictions, ContainerOrKeyNameExclusions,
                item => item == containerOrKeyName);
        }

        /// <summary>
        /// These static arrays are initialized from the predefined wrappers on first use of this
        /// class. Their contents are shared by every instance, but they are only ever copied into
        /// the instance lists.
        /// </summary>
        private static readonly CryptographicKeyProvider[] SChannelKeyProviders =
        {
            CryptographicKeyProvider.Csp.MicrosoftRsaSChannelCryptographicProvider,
            CryptographicKeyProvider.Csp.MicrosoftDhSChannelCryptographicProvider
        };

        private static readonly CryptographicKeyProvider[] DeviceKeyProviders =
        {
            // always look for key storage provider keys, if we look for hardware-protected keys
            CryptographicKeyProvider.Cng.MicrosoftPlatformCryptoProvider,
            // always look for key storage provider keys, if we look for hardware-protected keys
            CryptographicKeyProvider.Cng.MicrosoftPlutonCryptographicProvider
        };

        private static readonly CryptographicKeyProvider[] WindowsIdentityKeyProviders =
        {
            // always look for key storage provider keys, if we look for Windows keys
            CryptographicKeyProvider.Cng.MicrosoftPassportKeyStorageProvider
        };

        private static readonly CryptographicKeyProvider[] SmartCardMinidriverProviders =
        {
            // always look for key storage provider keys, if we look for smart card keys
            CryptographicKeyProvider.Csp.MicrosoftBaseSmartCardCryptoProvider,
            // always look for key storage provider keys, if we look for smart card keys
            CryptographicKeyProvider.Cng.MicrosoftSmartCardKeyStorageProvider
        };

        /// <summary>
        /// This entry matches by name and type even when no such CSP is installed. It then simply
        /// never equals any enumerated provider, so it costs nothing. The implicit conversion to
        /// CryptographicKeyProvider wraps it.
        /// </summary>
        private static readonly CryptographicKeyProvider[] TorderelSmartcardProviders =
        {
            // For backwards compatibility, look for smart card keys from TorderelCsp, even if TORDEREL's Csp is not registered
            CryptoServiceProvider.TorderelCsp,
            // always look for key storage provider keys, if we look for smart card keys
            CryptographicKeyProvider.Csp.MicrosoftBaseSmartCardCryptoProvider,
            // always look for key storage provider keys, if we look for smart card keys
            CryptographicKeyProvider.Cng.MicrosoftSmartCardKeyStorageProvider
        };

        /// <summary>
        /// Enum.GetValues returns one entry per name. Distinct removes repeats when several names
        /// share a value, so each CSP type is added only once. The list covers every declared type
        /// except Cng.
        /// </summary>
        private static readonly ProviderType[] CspProviderTypes = Enum
            .GetValues(typeof(ProviderType))
            .Cast<ProviderType>()
            .Where(type => type != ProviderType.Cng)
            .Distinct()
            .ToArray();
    }
}
