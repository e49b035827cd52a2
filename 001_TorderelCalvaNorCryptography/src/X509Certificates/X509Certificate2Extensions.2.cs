using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography.Native;
using static Torderel.CalvaNor.Cryptography.Native.Cert;
using static Torderel.CalvaNor.Cryptography.Native.Crypt;
using static Torderel.CalvaNor.Cryptography.Native.NCrypt;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

public static class X509Certificate2Extensions
{
    /// <summary>
    /// Returns the value of the first SERIALNUMBER attribute in the subject, or null when the
    /// certificate is null or has no such attribute.
    /// </summary>
    public static string GetTorderelUserId(this X509Certificate2 certificate)
    {
        if (certificate == null)
        {
            return null;
        }
        foreach (X500RelativeDistinguishedName rdn in certificate.SubjectName.GetRelativeDistinguishedNames())
        {
            // The comparison is exact and case-sensitive against the attribute name as decoded.
            if (rdn.AttributeName == "SERIALNUMBER")
            {
                return rdn.AttributeValue;
            }
        }
        return null;
    }

    public static string GetKeyContainerName(this X509Certificate2 certificate, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        IntPtr pCertContext = IntPtr.Zero;
#pragma warning disable CS0219
        pCertContext = certificate.Handle;
#pragma warning restore CS0219
        // Reads the key provider property of the certificate. It throws if the certificate has no
        // such property, for example when no private key is associated with it.
        Crypt32.CRYPT_KEY_PROV_INFO keyProviderInfo = GetKeyProviderInfo(certificate.Handle);
        if (keyProviderInfo.pwszContainerName == null)
        {
            throw new NullReferenceException($"key container name of certificate '{certificate.Subject}' is null");
        }
        return keyProviderInfo.pwszContainerName;
    }

    /// <summary>
    /// Describes the certificate's private key: provider, algorithm, implementation and length. The
    /// key is acquired silently, so a key that needs user interaction fails here instead of
    /// prompting.
    /// </summary>
    public static CryptographicKey GetCryptographicKey(this X509Certificate2 certificate, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        IntPtr pCertContext = IntPtr.Zero;
#pragma warning disable CS0219
        pCertContext = certificate.Handle;
#pragma warning restore CS0219
        CryptographicContext cryptographicContext = storeLocation.ToCryptographicContext();
        Crypt32.CRYPT_KEY_PROV_INFO keyProviderInfo = GetKeyProviderInfo(certificate.Handle);
        KeyAlgorithm keyAlgorithm;
        string keyName = keyProviderInfo.pwszContainerName;
        ProviderImplementation implementationFlags;
        uint keyLength;
        using (Crypt32.CryptoServiceProviderOrCngKeyHandle handle = AcquireCertificatePrivateKey(certificate.Handle, Crypt32.AcquirePrivateKeyFlags.CRYPT_ACQUIRE_SILENT_FLAG))
        {
            // A provider type of 0 marks a CNG key storage provider. Any other value is a
            // CryptoAPI CSP, which is queried through its user key.
            if (keyProviderInfo.dwProvType == 0)
            {
                NCryptApi.OpenStorageProviderFlags openStorageProviderFlags = GetOpenStorageProviderFlags(SilentMode.On, cryptographicContext);
                using (NCryptApi.SafeCngProviderHandle cngProviderHandle = OpenProvider(keyProviderInfo.pwszProvName, openStorageProviderFlags))
                {
                    keyAlgorithm = GetKeyAlgorithm(handle.CngKeyHandle);
                    // For CNG the key name is re-read from the opened key, replacing the container
                    // name taken from the property.
                    keyName = GetKeyName(handle.CngKeyHandle);
                    try
                    {
                        implementationFlags = GetImplementationFlags(cngProviderHandle);
                    }
                    catch (CryptographicException ex)
                    {
                        // Only an object-not-found failure is tolerated, and it is reported as
                        // Unknown. Every other error still escapes.
                        if (!ex.ObjectNotFound())
                        {
                            throw;
                        }
                        implementationFlags = ProviderImplementation.Unknown;
                    }
                    keyLength = GetKeyLength(handle.CngKeyHandle);
                }
            }
            else
            {
                using (Advapi32.SafeCspUserKeyHandle userKey = GetUserKey(handle.CryptoServiceProviderHandle, keyProviderInfo.dwKeySpec))
                {
                    keyAlgorithm = GetUserKeyAlgorithm(userKey);
                    try
                    {
                        implementationFlags = GetImplementionFlags(handle.CryptoServiceProviderHandle);
                    }
                    catch (CryptographicException ex2)
                    {
                        if (!ex2.ObjectNotFound())
                        {
                            throw;
                        }
                        implementationFlags = ProviderImplementation.Unknown;
                    }
                    keyLength = GetUserKeyLength(userKey);
                }
            }
        }
        return CryptographicKey.Create(cryptographicContext, keyProviderInfo.pwszProvName, keyProviderInfo.dwProvType, keyName, keyProviderInfo.dwKeySpec, keyAlgorithm, implementationFlags, keyLength, certificate);
    }

    public static RSA GetRSA(this X509Certificate2 certificate, SilentMode silentMode, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        return GetCryptographicKey(certificate, storeLocation).GetRSA(silentMode);
    }

    /// <summary>
    /// The key is always opened silently. Only the PIN check itself follows the caller's
    /// silentMode.
    /// </summary>
    public static void VerifySmartcardPin(this X509Certificate2 certificate, SilentMode silentMode, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        using RSA rsa = certificate.GetRSA(SilentMode.On, storeLocation);
        rsa.VerifySmartcardPin(silentMode);
    }

    public static void VerifySmartcardPin(this X509Certificate2 certificate, SecureString pin, SilentMode silentMode, StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        using RSA rsa = certificate.GetRSA(SilentMode.On, storeLocation);
        rsa.VerifySmartcardPin(pin, silentMode);
    }
}
