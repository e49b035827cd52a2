/*
 * Picks the user's authentication and encryption certificates out of the current-user certificate
 * store, which is read once at construction and reused by every selection. Both Select methods
 * narrow that snapshot by key usage and validity. They keep only certificates whose issuer
 * contains the fixed organisation filter and whose key container passes
 * CertificateApi.CheckKeyContainerName, then wrap the result in a CertResponse. GetUserId supplies
 * the subject serial number that the container check compares against. Dispose clears the
 * snapshot, so later selections yield NoCertificate.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.AuthToken.SmartCard
{
    // ReSharper disable once InconsistentNaming
    internal class CertificateSelector : IDisposable
    {
        private readonly ILogger<CertificateSelector> _logger;
        /// <summary>
        /// Certificates added to the store after construction are not seen.
        /// </summary>
        private readonly X509Certificate2Collection _certCollectionCurrentUserStore;
        private bool _isDisposed;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="logger"></param>
        public CertificateSelector(ILogger<CertificateSelector> logger)
        {
            _logger = logger;

            // The logger may be null, as when CertificateApi creates a selector only to read a
            // user id.
            _logger?.LogInformation("Constructor");

            _certCollectionCurrentUserStore = GetCertCollectionFromCurrentUserStore();
        }

        #region Workflow

        /// <summary>
        /// read certificates from current user store
        /// </summary>
        /// <returns></returns>
        private X509Certificate2Collection GetCertCollectionFromCurrentUserStore()
        {
            X509Certificate2Collection certCollection;
            using (X509Store store = new X509Store(StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                certCollection = store.Certificates;
                store.Close();
            }

            return certCollection;
        }

        /// <summary>
        /// Maps the match count to a response. Zero or null gives NoCertificate without
        /// certificates, one gives Successful with that certificate, and two or more give
        /// MultipleCertificates with the full collection.
        /// </summary>
        private CertResponse CreateAndCheckCertResponse(X509Certificate2Collection? certificates)
        {
            CertResponse certResponse;

            if (certificates != null)
            {
                if (certificates.Count == 0)
                {
                    certResponse = new CertResponse(CertResponse.ErrorStateEnum.NoCertificate, null);
                }
                else if (certificates.Count == 1)
                {
                    certResponse = new CertResponse(certificates[0]);
                }
                else if (certificates.Count > 1)
                {
                    certResponse = new CertResponse(CertResponse.ErrorStateEnum.MultipleCertificates, certificates);
                }
                else
                {
                    certResponse = new CertResponse(CertResponse.ErrorStateEnum.NoCertificate, null);
                }
            }
            else
            {
                certResponse = new CertResponse(CertResponse.ErrorStateEnum.NoCertificate, null);
            }

            return certResponse;
        }

        public CertResponse SelectAuthCert()
        {
            // validOnly true drops certificates that do not validate before any further filtering.
            var certificates = _certCollectionCurrentUserStore.Find(X509FindType.FindByKeyUsage, "DigitalSignature", true);
            var filteredCertificates = new X509Certificate2Collection();

            string torderelEgFilter = "O=TORDEREL eG, C=DE";

            using (var certApi = new CertificateApi(_logger))
            {
                foreach (var certificate in certificates)
                {
                    // The issuer test is a substring match. The container check also requires
                    // DigitalSignature as the only key usage, an "s;" container prefix, and a
                    // 20-digit id that matches the subject serial number when one exists.
                    if (certificate.Issuer.Contains(torderelEgFilter) && certApi.CheckKeyContainerName(certificate))
                    {
                        filteredCertificates.Add(certificate);
                    }
                }
            }

            return CreateAndCheckCertResponse(filteredCertificates);
        }

        public CertResponse SelectCryptCert(X509Certificate2 authCert)
        {
            // Key usage must include both encipherment flags. CheckKeyContainerName then requires
            // exactly these two flags, an "e;" prefix and a third container part "01".
            var certificates = _certCollectionCurrentUserStore.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment, true);
            var filteredCertificates = new X509Certificate2Collection();

            string issuerOfAuthCert = string.Empty;
            string torderelEgFilter = "O=TORDEREL eG, C=DE";

            // With a null authCert the issuer stays empty, so the ordinal comparison below rejects
            // every certificate and the result is NoCertificate.
            if (authCert != null)
            {
                issuerOfAuthCert = authCert.IssuerName.Format(false);
            }

            using (var certApi = new CertificateApi(_logger))
            {
                foreach (X509Certificate2 certificate in certificates)
                {
                    var issuer = certificate.Issuer;
                    var issuerOfCurrentCert = certificate.IssuerName.Format(false);

                    // The formatted issuer name must equal the auth certificate's issuer exactly.
                    if (issuer.Contains(torderelEgFilter) && certApi.CheckKeyContainerName(certificate) && string.CompareOrdinal(issuerOfAuthCert, issuerOfCurrentCert) == 0)
                    {
                        filteredCertificates.Add(certificate);
                    }
                }
            }

            return CreateAndCheckCertResponse(filteredCertificates);
        }

        /// <summary>
        /// Returns the value of the first subject attribute containing "serialnumber" in any case,
        /// or empty when none exists or reading fails. For example, "CN=Test,
        /// SERIALNUMBER=01234567890123456789" gives "01234567890123456789".
        /// </summary>
        public string GetUserId(X509Certificate2 cert)
        {
            string userId = string.Empty;

            try
            {
                var sbj = cert.SubjectName;
                if (sbj.Name != null)
                {
                    var attrs = sbj.Name.Split(',');
                    foreach (var attr in attrs)
                    {
                        if (attr.ToLower().Contains("serialnumber"))
                        {
                            // Without an '=' the index is -1, so the whole attribute text is
                            // returned.
                            var pos = attr.IndexOf("=", StringComparison.Ordinal);
                            userId = attr.Substring(pos + 1);
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                userId = string.Empty;
            }

            return userId;
        }

        /// <summary>
        /// Takes the first comma-separated attribute containing "cn" anywhere, case-insensitively,
        /// and returns what follows its first '='. An earlier attribute whose text includes "cn" is
        /// therefore taken first.
        /// </summary>
        public string GetCommonName(X509Certificate2 cert)
        {
            string cn = string.Empty;

            try
            {
                var sbj = cert.SubjectName;
                if (sbj.Name != null)
                {
                    var attrs = sbj.Name.Split(',');
                    foreach (var attr in attrs)
                    {
                        if (attr.ToLower().Contains("cn"))
                        {
                            var pos = attr.IndexOf("=", StringComparison.Ordinal);
                            cn = attr.Substring(pos + 1);
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                cn = string.Empty;
            }

            return cn;
        }

        #endregion Workflow

        #region IDispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose clears the snapshot; the finalizer path just marks the object
        /// disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _certCollectionCurrentUserStore?.Clear();
                }

                _isDisposed = true;
            }
        }

        ~CertificateSelector()
        {
            _logger?.LogInformation("Destructor");
            Dispose(false);
        }

        #endregion IDispose
    }
}
