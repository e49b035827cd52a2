namespace Torderel.CalvaNor.Cryptography;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Torderel.CalvaNor.Cryptography.Native;

/// <summary>
/// Generalized Crypto Key store interface to get access to available keys 
/// <para>Part of the Certificate-/KeyStore-Trilogy [Generator, Store, Key]</para>
/// </summary>
public class CryptographicKeyStore
{
    public CryptographicContext Context { get; }

    /// <summary>
    /// Gets the provider type to be queried for keys.
    /// </summary>
    public ProviderType ProviderType { get; private set; }
    public bool QueriesAllProviderTypes => ProviderType.All == ProviderType;

    /// <summary>
    /// Queries the providers again on every get, so each read can be slow and may return a
    /// different set of keys.
    /// </summary>
    public CryptographicKeyCollection Keys
    {
        get
        {
            CryptographicKeyCollection keys = new CryptographicKeyCollection();

            // Default means the CNG storage providers; All queries both CNG and CSP providers.
            if (ProviderType == ProviderType.Default || QueriesAllProviderTypes)
            {
                foreach (var eachCngStorageProvider in QueryCngProviders())
                {
                    try
                    {
                        // Failures of single providers are ignored, so the result can be partial
                        // without any sign of it.
                        keys.AddRange(eachCngStorageProvider.QueryCryptographicKeys(Context));
                    }
                    catch (CryptographicException)
                    {
                        // ignore errors for a single provider, because we don't want to break the entire crypto key query chain
                    }
                }
            }

            // Any type other than Default selects the CSP providers of that type; All selects
            // every CSP.
            if (ProviderType != ProviderType.Default || QueriesAllProviderTypes)
            {
                var cryptoServiceProviders = QueriesAllProviderTypes ? QueryCryptoServiceProviders() : QueryCryptoServiceProviders(ProviderType);

                foreach (var eachCryptoServiceProvider in cryptoServiceProviders)
                {
                    try
                    {
                        keys.AddRange(eachCryptoServiceProvider.QueryCryptographicKeys(Context));
                    }
                    catch (CryptographicException)
                    {
                        // ignore errors for a single provider, because we don't want to break the entire crypto key query chain
                    }
                }
            }

            return keys;
        }
    }

    private void SetAllProviders()
    {
        ProviderType = ProviderType.All;
    }

    /// <summary>
    /// Provides access to a list of keys that exist within the key store
    /// </summary>
    /// <param name="keyProviderType"></param>
    /// <param name="cryptographicContext"></param>
    public CryptographicKeyStore(ProviderType keyProviderType, CryptographicContext cryptographicContext)
    {
        Context = cryptographicContext;
        ProviderType = keyProviderType;
    }

    /// <summary>
    /// Provide access to all keys that can be found within the providers available on the local system
    /// </summary>
    /// <param name="cryptographicContext"></param>
    public CryptographicKeyStore(CryptographicContext cryptographicContext)
    {
        Context = cryptographicContext;

        SetAllProviders();
    }

    /// <summary>
    /// Provide a list of regular CryptoServiceProviders available on the local system
    /// </summary>
    /// <param name="keyProviderType"></param>
    /// <returns></returns>
    public static List<CryptoServiceProvider> QueryCryptoServiceProviders(ProviderType keyProviderType)
    {
        // Default stands for CNG in this library, so there is no CSP type to filter by.
        if (keyProviderType == ProviderType.Default)
        {
            throw new ArgumentException($"keyProviderType not supported: {keyProviderType}");
        }

        return QueryCryptoServiceProviders().FindAll(item => item.ProviderType == keyProviderType);
    }

    /// <summary>
    /// Provide a list of regular CryptoServiceProviders available on the local system
    /// </summary>
    /// <returns></returns>
    public static List<CryptoServiceProvider> QueryCryptoServiceProviders() => Crypt.EnumProviders();

    /// <summary>
    /// Provide a list of CryptoNG Providers available on the local system
    /// </summary>
    /// <returns></returns>
    public static List<CngProvider> QueryCngProviders() => NCrypt.EnumStorageProviders();
}
