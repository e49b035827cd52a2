using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.Native.Advapi32;
using Torderel.CalvaNor.Cryptography.Native.Crypt32;
using Torderel.CalvaNor.Cryptography.Native.NCryptApi;

using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

/// <summary>
/// Extension class for <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2"/>.
/// </summary>
public static class X509Certificate2Extensions
{
    /// <summary>
    /// Returns the userid part of the certificates Serial Number or null
    /// if the certificate does not have a serial number with an userid defined.
    /// </summary>
    /// <param name="certificate">
    /// The certificate we want to get the userid from its SerialNumber element from its SubjectName.
    /// </param>
    public static string? GetTorderelUserId(this X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        foreach (var rdn in certificate.SubjectName.GetRelativeDistinguishedNames())
        {
            // The match is exact and case-sensitive, and only the first SERIALNUMBER RDN is
            // returned.
            if (rdn.AttributeName == "SERIALNUMBER")
            {
                return rdn.AttributeValue;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the name of the key container storing the private key corresponding to the specified certificate.
    /// </summary>
    /// <param name="certificate">The <see cref="X509Certificate2"/> instance for which the key container name should be returned.</param>
    /// <param name="storeLocation">The <see cref="StoreLocation"/> containing <see cref="X509Certificate2"/>.</param>
    public static string GetKeyContainerName(this X509Certificate2 certificate, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        // A zero handle means the certificate is empty or disposed; native calls need a valid
        // context.
        if (certificate.Handle == IntPtr.Zero)
        {
            throw new ArgumentException("certificate has no handle (empty, reset or disposed)", nameof(certificate));
        }

        var providerInfo = Cert.GetKeyProviderInfo(certificate.Handle);

        // Throws when the provider info has no container name, so the return value is never null
        // or empty.
        if (string.IsNullOrEmpty(providerInfo.pwszContainerName))
        {
            throw new InvalidOperationException("key container name of certificate '" + certificate.Subject + "' is null or empty");
        }

        return providerInfo.pwszContainerName;
    }

    /// <summary>
    /// Returns the <see cref="CryptographicKey"/> instance associated with this <see cref="X509Certificate2"/> instance.
    /// Describes the certificate's private key: provider, algorithm, implementation and length. The
    /// key is acquired silently, so a key that needs user interaction fails here instead of
    /// prompting.
    /// </summary>
    /// <param name="certificate">The <see cref="X509Certificate2"/> instance for which the <see cref="CryptographicKey"/> instance should be returned.</param>
    /// <param name="storeLocation">The <see cref="StoreLocation"/> containing <see cref="X509Certificate2"/>.</param>
    public static CryptographicKey GetCryptographicKey(this X509Certificate2 certificate, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        if (certificate.Handle == IntPtr.Zero)
        {
            throw new ArgumentException("certificate has no handle (empty, reset or disposed)", nameof(certificate));
        }

        var cryptographicContext = storeLocation.ToCryptographicContext();
        var providerInfo = Cert.GetKeyProviderInfo(certificate.Handle);

        KeyAlgorithm keyAlgorithm;
        // This is the CSP container name; for CNG keys it is replaced by the key name read from
        // the key handle.
        string keyName = providerInfo.pwszContainerName;
        ProviderImplementation providerImplementation;
        uint keyLength;

        // CRYPT_ACQUIRE_SILENT_FLAG asks for the key without prompting the user.
        using (CryptoServiceProviderOrCngKeyHandle privateKey = Crypt.AcquireCertificatePrivateKey(
            certificate.Handle,
            AcquirePrivateKeyFlags.CRYPT_ACQUIRE_SILENT_FLAG
        ))
        {
            // CNG and CSP keys need different native calls, so the provider type reported in the
            // certificate picks the branch.
            if (providerInfo.dwProvType == ProviderType.Cng)
            {
                OpenStorageProviderFlags openStorageProviderFlags = NCrypt.GetOpenStorageProviderFlags(SilentMode.On, cryptographicContext);

                using (SafeCngProviderHandle safeCngProviderHandle = NCrypt.OpenProvider(providerInfo.pwszProvName, openStorageProviderFlags))
                {
                    keyAlgorithm = NCrypt.GetKeyAlgorithm(privateKey.CngKeyHandle);
                    keyName = NCrypt.GetKeyName(privateKey.CngKeyHandle);

                    try
                    {
                        providerImplementation = NCrypt.GetImplementationFlags(safeCngProviderHandle);
                    }
                    catch (CryptographicException ex)
                    {
                        // Only a missing property gives Unknown; any other error propagates.
                        if (!ex.ObjectOrPropertyNotFound())
                        {
                            throw;
                        }

                        providerImplementation = ProviderImplementation.Unknown;
                    }

                    keyLength = NCrypt.GetKeyLength(privateKey.CngKeyHandle);
                }
            }
            else
            {
                using (SafeCspUserKeyHandle safeCspUserKeyHandle = Crypt.GetUserKey(privateKey.CryptoServiceProviderHandle, providerInfo.dwKeySpec))
                {
                    keyAlgorithm = Crypt.GetUserKeyAlgorithm(safeCspUserKeyHandle);

                    try
                    {
                        providerImplementation = Crypt.GetImplementionFlags(privateKey.CryptoServiceProviderHandle);
                    }
                    catch (CryptographicException ex)
                    {
                        if (!ex.ObjectOrPropertyNotFound())
                        {
                            throw;
                        }

                        providerImplementation = ProviderImplementation.Unknown;
                    }

                    keyLength = Crypt.GetUserKeyLength(safeCspUserKeyHandle);
                }
            }
        }

        // The certificate passed in goes into the created key.
        return CryptographicKey.Create(
            cryptographicContext,
            providerInfo.pwszProvName,
            providerInfo.dwProvType,
            keyName,
            providerInfo.dwKeySpec,
            keyAlgorithm,
            providerImplementation,
            keyLength,
            certificate);
    }

    /// <summary>
    /// Gets an instance of <see cref="RSA"/> for the certificate.
    /// </summary>
    /// <param name="certificate">The <see cref="X509Certificate2"/> instance for which the <see cref="RSA"/> instance should be returned.</param>
    /// <param name="silentMode">A value indicating whether hardware users must be warned about key use.</param>
    /// <param name="storeLocation">The <see cref="StoreLocation"/> containing <see cref="X509Certificate2"/>.</param>
    /// <returns>An <see cref="RSA"/> instance for the certificate.</returns>
    public static RSA GetRSA(this X509Certificate2 certificate, SilentMode silentMode, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        CryptographicKey cryptographicKey = GetCryptographicKey(certificate, storeLocation);

        return cryptographicKey.GetRSA(silentMode);
    }

    /// <summary>
    /// Verifies the PIN code on the smart card that holds the private key.
    /// If verification fails, the call blocks until the smart card is removed from the reader.
    /// The key is always opened silently. Only the PIN check itself follows the caller's
    /// silentMode.
    /// </summary>
    /// <param name="certificate">The <see cref="X509Certificate2"/> instance for which the smart card pin must be verified.</param>
    /// <param name="silentMode">A value indicating whether hardware users must be warned about key use.</param>
    /// <param name="storeLocation">The <see cref="StoreLocation"/> containing <see cref="X509Certificate2"/>.</param>
    public static void VerifySmartcardPin(this X509Certificate2 certificate, SilentMode silentMode, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        using RSA rsa = GetRSA(certificate, SilentMode.On, storeLocation);
        rsa.VerifySmartcardPin(silentMode);
    }

    /// <summary>
    /// Verifies the user-supplied PIN code on the smart card that holds the private key.
    /// If verification fails, the call blocks until the smart card is removed from the reader.
    /// </summary>
    /// <param name="certificate">The certificate we want to verify the pin for.</param>
    /// <param name="pin">The user-supplied PIN code.</param>
    /// <param name="silentMode">A value indicating whether hardware users must be warned about key use.</param>
    /// <param name="storeLocation">The <see cref="StoreLocation"/> containing <see cref="X509Certificate2"/>.</param>
    public static void VerifySmartcardPin(this X509Certificate2 certificate, SecureString pin, SilentMode silentMode, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        using RSA rsa = GetRSA(certificate, SilentMode.On, storeLocation);
        rsa.VerifySmartcardPin(pin, silentMode);
    }
}
