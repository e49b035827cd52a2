using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.Native.Advapi32;
using System.Collections.Generic;
using System.Security.Cryptography;
namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    /// Extends certain methods for <see cref="CryptoServiceProvider"/> 
    /// </summary>
    public static class CryptoServiceProviderExtensions
    {
        /// <summary>
        /// reads a setting of the given provider from the registry.
        /// </summary>
        /// <param name="csp">the instance whose registry setting is to be read</param>
        /// <returns>the value or throws otherwise an exception</returns>
        /// <exception cref="CryptographicException"/> source of exceptions
        private static T GetRegistrySetting<T>(this CryptoServiceProvider csp, string name, T defaultValue)
        {
            // Registry.GetValue returns null when the provider key itself is missing, and returns
            // defaultValue when only the named value is missing, so the null check below covers a
            // missing provider key.
            var value = Microsoft.Win32.Registry
                .GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography\\Defaults\\Provider\\" + csp.Provider, name, defaultValue);

            // Null means the provider has no subkey under Defaults\Provider. That is reported as
            // REGDB_E_KEYMISSING, wrapped as the inner exception, and is not replaced by the
            // default.
            if (value == null)
            {
                throw new CalvaNorCryptographicException(
                    "registry key not found: " + name,
                    new CalvaNorCryptographicException(Define.REGDB_E_KEYMISSING));
            }

            // A value stored with a different registry type, such as a string instead of a DWORD,
            // fails here rather than failing at the cast below.
            if (value is not T)
            {
                throw new CalvaNorCryptographicException(
                    "registry value is not type of: " + typeof(T).Name,
                    new CalvaNorCryptographicException(Define.REGDB_E_INVALIDVALUE));
            }

            return (T)value;
        }

        /// <summary>
        /// Provides the value stored in the `TransactionTimeoutMilliseconds` registry value data, if not existing, the constant
        /// value of 1500, otherwise 0. 
        /// Services from `Microsoft.Basecsp` suffers from an issue, when there are fast accessed cryptographic transactions, when
        /// the last transaction is not finished. Subsequently transactions will be blocking.
        /// </summary>
        internal static int GetTransactionTimeoutMilliseconds(this CryptoServiceProvider csp)
        {
            // Only the base smart card provider gets a timeout. Every other provider returns 0, so
            // callers that add a margin to this value wait only that margin.
            if (csp.Provider != CryptoServiceProvider.MicrosoftBaseSmartCardCryptoProvider.Provider)
                return 0;

            // If the value is absent the result is 1500 ms. A caller adding 50 then sleeps for
            // 1550 ms.
            return csp.GetRegistrySetting<int>(
                name: "TransactionTimeoutMilliseconds",
                defaultValue: 1500);
        }
        
        /// <summary>
        /// checks whether the given provider can be acquired.
        /// </summary>
        /// <param name="csp">the instance to be queried for being able to be acquired</param>
        /// <exception cref="CryptographicException">source of exceptions</exception>
        private static void IsAcquireable(this CryptoServiceProvider csp, CryptographicContext cryptographicContext)
        {
            // The acquire is always silent, so probing a provider never raises a PIN prompt.
            var flags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);

            try
            {
                // A null container with no verify-context flag opens the default container. The
                // handle is closed at once because only whether the acquire succeeds matters.
                Crypt.AcquireContext(null, csp.Provider, csp.ProviderType, flags).Close();
            }
            catch (CryptographicException ex)
            when (ex.KeyContainerCouldNotOpened())
            {
                // be silent: this is just a provider without being connected
            }
        }

        /// <summary>
        /// Queries container names held by the given crypto service provider.
        /// </summary>
        /// <param name="csp">the instance to be queried for its container names</param>
        /// <returns>the list of container names</returns>
        /// <exception>source of exceptions</exception>
        /// <exception cref="CryptographicException">source of exceptions</exception>
        private static List<string> GetContainerNames(this CryptoServiceProvider csp,
            CryptographicContext cryptographicContext)
        {
            // Enumerating container names needs no private key access, so the verify-context flag
            // is added to avoid opening any key.
            var flags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);            
            flags |= AcquireContextFlags.CRYPT_VERIFYCONTEXT; // no private access

            using var hProvider = Crypt.AcquireContext(null, csp.Provider, csp.ProviderType, flags);
            return Crypt.EnumContainers(hProvider);
        }

        /// <summary>
        /// Queries the cryptographic key of the given crypto service provider with given container name and key specification. 
        /// </summary>
        /// <param name="csp">the instance to be queried for a specific cryptographic key</param>
        /// <param name="cryptographicContext">user or machine key to be queried</param>
        /// <param name="containerName">the container name in where to look for the key, null for the default container name</param>
        /// <param name="keySpec">key specification of signature or exchange</param>
        /// <returns>the cryptographic key</returns>
        /// <exception>source of exceptions</exception>
        /// <exception cref="CryptographicException">source of exceptions</exception>

        public static CryptographicKey QueryCryptographicKey(this CryptoServiceProvider csp,
            CryptographicContext cryptographicContext, string containerName, KeyNumber keySpec)
        {
            // This probe runs first so that provider-level failures surface before the key query.
            // A provider that is merely not connected passes without an error.
            csp.IsAcquireable(cryptographicContext);
            return csp._QueryCryptographicKey(cryptographicContext, containerName, keySpec);
        }

        private static CryptographicKey _QueryCryptographicKey(this CryptoServiceProvider csp,
            CryptographicContext cryptographicContext, string containerName, KeyNumber keySpec)
        {
            var flags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);
            // The acquire stays silent. A card that needs a PIN makes this throw instead of
            // prompting.
            using var hProvider = Crypt.AcquireContext(containerName, csp.Provider, csp.ProviderType, flags);
            return csp._QueryCryptographicKey(cryptographicContext, containerName, hProvider, keySpec);
        }

        private static CryptographicKey _QueryCryptographicKey(this CryptoServiceProvider csp,
            CryptographicContext cryptographicContext,
            string containerName, SafeCspProviderHandle hProvider, KeyNumber keySpec)
        {
            // GetUserKey throws when the key spec is absent in the container. Enumerating callers
            // filter that failure out.
            var hUserKey = Crypt.GetUserKey(hProvider, keySpec);

            var keyAlgorithm = Crypt.GetUserKeyAlgorithm(hUserKey);

            ProviderImplementation implementationFlags;

            // COSS API reports not signal for unknown HardwareStationController devices
            try
            {
                // Some devices do not report implementation flags. ObjectNotFound is mapped to
                // Unknown so the key is still listed.
                implementationFlags = Crypt.GetImplementionFlags(hProvider);
            }
            catch (CryptographicException ex)
            when (ex.ObjectNotFound())
            {
                implementationFlags = ProviderImplementation.Unknown;
            }

            var keyLength = Crypt.GetUserKeyLength(hUserKey);

            System.Security.Cryptography.X509Certificates.X509Certificate2? certificate;
            try
            {
                // A key without an attached certificate is still a valid result, and it is
                // returned with a null certificate.
                certificate = Crypt.GetUserKeyCertificate(hUserKey);
            }
            catch (CryptographicException ex)
            when (ex.ObjectNotFound())
            {
                // the certificate member is null if not found within a user key
                certificate = null;
            }

            return CryptographicKey.Create(cryptographicContext,
                csp.Provider, csp.ProviderType, containerName,
                keySpec, keyAlgorithm, implementationFlags, keyLength,
                certificate
            );
        }

        /// <summary>
        /// Queries all cryptographic key of all container names with its legacy key specifications.
        /// Please notice, that querying all containers without access rights for the keys of a specific
        /// provider may lead to a dialogue of prompting for a PIN or asking for blocking access (SUN Java). 
        /// This behaviour cannot be influenced by the client, because the bypassing QueryContextParameter with
        /// the constant Api.KeyExchangeKeypair will prompt for a PIN or asking for blocking access. 
        /// </summary>
        /// <param name="csp">the instance to be queried for all cryptographic keys of all container names</param>
        /// <param name="cryptographicContext">user or machine key to be queried</param>
        /// <param name="containerName">the container name in where to look for the keys</param>
        /// <returns>the cryptographic key</returns>
        /// <exception>source of exceptions</exception>
        /// <exception cref="CryptographicException">source of exceptions</exception>
        public static CryptographicKeyCollection QueryCryptographicKeys(this CryptoServiceProvider csp,
            CryptographicContext cryptographicContext, string containerName)
        {
            csp.IsAcquireable(cryptographicContext);
            return csp._QueryCryptographicKeys(cryptographicContext, containerName);
        }

        private static CryptographicKeyCollection _QueryCryptographicKeys(this CryptoServiceProvider csp,
            CryptographicContext cryptographicContext, string containerName)
        {
            // This collection is returned empty when the container cannot be acquired.
            var keyCollection = new CryptographicKeyCollection();

            var flags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);

            try
            {
                // container name null will acquire the default container for this provider
                using var hProvider = Crypt.AcquireContext(containerName, csp.Provider, csp.ProviderType, flags);

                // equal items according to the criteria key algorithms will be grouped by appending its legacy key specifications to a single entry
                var cryptographicKeys = new List<CryptographicKey>();

                // do not change the enum querying order here, the key collection must sorted exchange firstly then the signature i.e. 1 then 2.
                foreach (KeyNumber keySpec in typeof(KeyNumber).GetEnumValues())
                {
                    try
                    {
                        // Keys with the same algorithm are merged into one entry. Their key specs
                        // are OR-ed into LegacyKeySpec, so one RSA pair used for both exchange and
                        // signature appears once.
                        var cryptographicKey = csp._QueryCryptographicKey(cryptographicContext, containerName, hProvider, keySpec);

                        var index = cryptographicKeys.FindIndex(item => item.KeyAlgorithm == cryptographicKey.KeyAlgorithm);
                        if (index == -1)
                        {
                            cryptographicKeys.Add(cryptographicKey);
                        }
                        else
                        {
                            cryptographicKeys[index].LegacyKeySpec |= keySpec;
                        }
                    }
                    catch (CryptographicException ex) 
                    when (ex.KeyDoesNotExist() || ex.KeyHasBadType())
                    {
                        // Key doesn't exist, these are a valid states for a container of a service provider
                    }
                }

                // Keys are added only after both specs have been queried, so a failure during the
                // loop adds nothing partial.
                keyCollection.AddRange(cryptographicKeys);
            }
            catch (CryptographicException)
            {
                // container name is malformed,... nothing to do anything
            }

            return keyCollection;
        }

        /// <summary>
        /// Queries all cryptographic keys of all active cryptographic containers with its legacy key specifications.
        /// Please notice, that querying all containers without access rights for the keys of a specific provider
        /// may lead to a dialogue to prompt PIN or to ask for blocking access to the security device (SUN Java implementation). 
        /// This behaviour cannot be influenced by the client, because the bypassing QueryContextParameter (!!! for CNG only !!!) with
        /// the constant Api.KeyExchangeKeypair (!!! for KeyNumber.EXCHANGE_KEY only !!!) will prompt for a PIN or ask for blocking access. 
        /// </summary>
        /// <param name="csp">the instance to be queried</param>
        /// <param name="cryptographicContext">user or machine key to be queried</param>
        /// <returns>the cryptographic key</returns>
        /// <exception>source of exceptions</exception>
        /// <exception cref="CryptographicException">source of exceptions</exception>
        public static CryptographicKeyCollection QueryCryptographicKeys(this CryptoServiceProvider csp,
            CryptographicContext cryptographicContext)
        {
            csp.IsAcquireable(cryptographicContext);
            return csp._QueryCryptographicKeys(cryptographicContext);
        }

        private static CryptographicKeyCollection _QueryCryptographicKeys(this CryptoServiceProvider csp,
            CryptographicContext cryptographicContext)
        {
            var keyCollection = new CryptographicKeyCollection();

            // Container names are read once through a verify context. Each container is then
            // opened separately below.
            var containerNames = csp.GetContainerNames(cryptographicContext);

            var flags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext);

            // query all private keys with synchron access to avoid unnecessary smart card blinking 
            foreach (var containerName in containerNames)
            {
                // Containers are visited one after another, and a container that fails to open
                // adds nothing rather than aborting the whole listing.
                keyCollection.AddRange(csp._QueryCryptographicKeys(cryptographicContext, containerName));
            }

            return keyCollection;
        }
    }
}
