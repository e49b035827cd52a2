#nullable enable

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography.Native;
using Microsoft.Win32;

namespace Torderel.CalvaNor.Cryptography;

public static class CngProviderExtensions
{
    /// <summary>
    /// Reads a value from the provider's registry entry under the CurrentControlSet cryptography
    /// providers key.
    /// </summary>
    private static T GetRegistrySetting<T>(this CngProvider cngProvider, string name, T defaultValue)
    {
        // Registry.GetValue returns the default when the key exists but the value does not, and
        // null when the key itself is missing.
        object? registryValue = Registry.GetValue($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Cryptography\\Providers\\{cngProvider.Provider}", name, defaultValue);

        // A null here means the provider has no registry key at all, which is reported as a
        // missing registry key.
        if (registryValue == null)
        {
            throw new CalvaNorCryptographicException(Define.REGDB_E_KEYMISSING);
        }

        // The stored value must already have type T; a REG_DWORD comes back as int, so T = int
        // matches it and a string value fails the check.
        if (registryValue is not T value)
        {
            throw new CalvaNorCryptographicException(Define.REGDB_E_INVALIDVALUE);
        }

        return value;
    }

    /// <summary>
    /// Only the smart card key storage provider has this setting; every other provider gets 0.
    /// </summary>
    internal static int GetTransactionTimeoutMilliseconds(this CngProvider cngProvider)
    {
        if (cngProvider.Provider != CngProvider.MicrosoftSmartCardKeyStorageProvider.Provider)
        {
            return 0;
        }

        // When the value is absent, 1500 ms is used.
        return cngProvider.GetRegistrySetting("TransactionTimeoutMilliseconds", 1500);
    }

    /// <summary>
    /// Opens the provider silently and lists each key with its length, implementation flags and
    /// certificate, if any; the provider handle is released when the method returns.
    /// </summary>
    public static CryptographicKeyCollection QueryCryptographicKeys(this CngProvider cngProvider, CryptographicContext cryptographicContext)
    {
        var result = new CryptographicKeyCollection();

        using var providerHandle = NCrypt.OpenProvider(cngProvider.Provider, NCryptApi.OpenStorageProviderFlags.NCRYPT_SILENT_FLAG);
        ProviderImplementation implementationFlags;
        try
        {
            // Some providers do not report implementation flags; "object not found" is read as
            // Unknown, and any other failure ends the whole query.
            implementationFlags = NCrypt.GetImplementationFlags(providerHandle);
        }
        catch (CryptographicException e)
        {
            if (!e.ObjectNotFound())
            {
                throw;
            }
            implementationFlags = ProviderImplementation.Unknown;
        }

        // Keys are listed in the given context, which tells whether user or machine keys are seen.
        var keyNames = NCrypt.EnumKeys(providerHandle, cryptographicContext);

        foreach (var keyName in keyNames)
        {
            // Keys are opened silently as well, so listing them never asks for a PIN.
            var keyOpenFlags = NCrypt.GetOpenKeyFlags(SilentMode.On, cryptographicContext);
            using (var keyHandle = NCrypt.OpenCngKeyHandle(providerHandle, keyName.Name, keyName.KeyNumber, keyOpenFlags))
            {
                var keyLength = NCrypt.GetKeyLength(keyHandle);
                X509Certificate2? certificate = null;
                try
                {
                    // A key without a certificate is still listed, with a null certificate; only
                    // "object not found" is tolerated.
                    certificate = NCrypt.GetKeyCertificate(keyHandle);
                }
                catch (CryptographicException e)
                {
                    if (!e.ObjectNotFound())
                    {
                        throw;
                    }
                }

                // Each key handle is disposed before the next key is opened, so at most one key is
                // open at a time.
                result.Add(CryptographicKey.Create(cryptographicContext, cngProvider.Provider, ProviderType.CNG, keyName.Name, keyName.KeyNumber, keyName.AlgId.ToKeyAlgorithm(), implementationFlags, keyLength, certificate));
            }
        }

        return result;
    }
}
