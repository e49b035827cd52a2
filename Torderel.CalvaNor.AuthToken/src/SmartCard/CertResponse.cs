/*
 * Carries the outcome of a certificate search: an error state plus the certificates found.
 * Certificate exposes a certificate only when exactly one is held. So a MultipleCertificates
 * response keeps its whole collection but reports Certificate as null.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace Torderel.CalvaNor.AuthToken.SmartCard
{
    public class CertResponse
    {
        public enum ErrorStateEnum
        {
            Successful,
            NoCertificate,
            MultipleCertificates
        }

        public CertResponse(X509Certificate2 certificate)
        {
            ErrorState = ErrorStateEnum.Successful;
            Certificates = new X509Certificate2Collection
            {
                certificate
            };
        }

        public CertResponse(ErrorStateEnum errorStateEnum, X509Certificate2Collection? certificates)
        {
            ErrorState = errorStateEnum;
            Certificates = certificates;
        }

        public ErrorStateEnum ErrorState { get; }

        public X509Certificate2? Certificate
        {
            get
            {
                // Null for both zero and several certificates; a collection of three yields null.
                if (Certificates != null && Certificates.Count == 1)
                {
                    return Certificates[0];
                }

                return null;
            }
        }

        public X509Certificate2Collection? Certificates { get; }

        public override String ToString()
        {
            StringBuilder tmp = new StringBuilder();
            tmp.Append("\n\n");
            tmp.Append("CertResponse:\n");
            tmp.Append("\tErrorState = " + ErrorState.ToString() + "\n");
            // The text lists a thumbprint only for a single-certificate response.
            if (Certificate != null)
            {
                tmp.Append("\tCertificate Thumbprint = " + Certificate.Thumbprint + "\n");
            }
            else
            {
                tmp.Append("\tCertificate = null \n");
            }

            return tmp.ToString();
        }
    }
}
