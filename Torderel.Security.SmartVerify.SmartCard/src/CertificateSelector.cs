/*
 * Picks the authentication and the encryption certificate from a snapshot of the current user's
 * store taken at construction. Each selection first narrows the snapshot to valid certificates by
 * key usage. It then keeps those whose issuer contains the fixed organisation string and whose key
 * container passes CertificateApi.CheckKeyContainerName. The survivors become a CertResponse
 * chosen by their count. SelectCryptCert also requires the issuer of the authentication
 * certificate it is given.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.SmartCard;

internal class CertificateSelector : IDisposable
{
    private readonly ILogger<SmartCardService> _logger;
    private readonly X509Certificate2Collection _certCollectionCurrentUserStore;
    private bool _isDisposed;

    public CertificateSelector(ILogger<SmartCardService> logger)
    {
        _logger = logger;
        _logger?.LogInformation("Constructor");

        _certCollectionCurrentUserStore = GetCertCollectionFromCurrentUserStore();
    }

    private X509Certificate2Collection GetCertCollectionFromCurrentUserStore()
    {
        // X509Store built from a location alone opens the personal store. The snapshot is never
        // refreshed, so certificates added later stay invisible to this instance.
        using var store = new X509Store(StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var certCollection = store.Certificates;
        store.Close();

        return certCollection;
    }

    private CertResponse CreateAndCheckCertResponse(X509Certificate2Collection? certificates)
    {
        // Null or zero results give NoCertificate, exactly one gives Successful with that
        // certificate, and more give MultipleCertificates carrying all of them.
        return certificates != null
            ? certificates.Count == 0
                ? new CertResponse(CertResponse.ErrorStateEnum.NoCertificate, null)
                : certificates.Count == 1
                    ? new CertResponse(certificates[0])
                    : certificates.Count > 1
                        ? new CertResponse(CertResponse.ErrorStateEnum.MultipleCertificates, certificates)
                        : new CertResponse(CertResponse.ErrorStateEnum.NoCertificate, null)
            : new CertResponse(CertResponse.ErrorStateEnum.NoCertificate, null);



    }

    public CertResponse SelectAuthCert()
    {
        // The final true keeps only certificates that are currently valid.
        var certCollection = _certCollectionCurrentUserStore.Find(X509FindType.FindByKeyUsage, "DigitalSignature", true);

        var selectedCertificatesCollection = new X509Certificate2Collection();
        // A short-lived CertificateApi shares this logger and is disposed once the loop ends.
        using (var certificateApi = new CertificateApi(_logger))
        {
            foreach (var cert in certCollection)
            {
                var issuer = cert.Issuer;
                if (issuer.Contains("O=TORDEREL eG, C=DE"))
                {
                    if (certificateApi.CheckKeyContainerName(cert))
                    {
                        selectedCertificatesCollection.Add(cert);
                    }
                }
            }
        }

        return CreateAndCheckCertResponse(selectedCertificatesCollection);
    }

    public CertResponse SelectCryptCert(X509Certificate2 authCert)
    {
        var certCollection = _certCollectionCurrentUserStore.Find(X509FindType.FindByKeyUsage, 48, true);

        var selectedCertificatesCollection = new X509Certificate2Collection();

        var strIssuerNameAuth = string.Empty;

        if (authCert != null)
        {
            // With a null authCert the issuer to match stays an empty string.
            strIssuerNameAuth = authCert.IssuerName.Format(false);
        }

        using (var certificateApi = new CertificateApi(_logger))
        {
            foreach (var cert in certCollection)
            {
                var issuer = cert.Issuer;
                var strIssuerNameCrypt = cert.IssuerName.Format(false);
                if (issuer.Contains("O=TORDEREL eG, C=DE"))
                {
                    if (certificateApi.CheckKeyContainerName(cert))
                    {
                        // Issuer names are compared ordinally in their single-line formatted form.
                        if (string.CompareOrdinal(strIssuerNameAuth, strIssuerNameCrypt) == 0)
                        {
                            selectedCertificatesCollection.Add(cert);
                        }
                    }
                }
            }
        }

        return CreateAndCheckCertResponse(selectedCertificatesCollection);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
        {
            return;
        }

        if (disposing)
        {
            // Empties the snapshot, so selections after Dispose find no certificates.
            _certCollectionCurrentUserStore?.Clear();
        }

        _isDisposed = true;
    }

    ~CertificateSelector()
    {
        _logger?.LogInformation("Destructor");
        Dispose(false);
    }
}
