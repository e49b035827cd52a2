using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    /// <summary>
    /// contains the authentication result with possible multiple certificates or an error state
    /// </summary>
    public class AuthenticateResponse
    {
        /// <summary>
        /// Used when at most one certificate is involved. A null certificate becomes an empty
        /// collection, so Certificates is never null through this constructor.
        /// </summary>
        public AuthenticateResponse(ErrorStateEnum errorStateEnum, bool isAuthenticated, Exception exception = null, X509Certificate2 certificate = null)
        {
            ErrorState = errorStateEnum;
            IsAuthenticated = isAuthenticated;
            Exception = exception;
            if (certificate == null)
            {
                Certificates = new X509Certificate2Collection();
            }
            else
            {
                Certificates = new X509Certificate2Collection(certificate);
            }
        }

        /// <summary>
        /// Used when several certificates come back. IsAuthenticated is always false here, and the
        /// collection is kept as given, which may be null.
        /// </summary>
        public AuthenticateResponse(ErrorStateEnum errorStateEnum, Exception exception, X509Certificate2Collection certificates)
        {
            ErrorState = errorStateEnum;
            IsAuthenticated = false;
            Exception = exception;
            Certificates = certificates;
        }


        public override string ToString()
        {
            // Create StringBuilder to build the string representation
            StringBuilder stringBuilder = new StringBuilder();

            // Append newlines for formatting
            stringBuilder.Append("\n\n");
            stringBuilder.Append("AuthenticateResponse:\n");

            // Append ErrorState and its string representation
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");

            // Append IsAuthenticated and its string representation
            stringBuilder.Append("\tIsAuthenticated = " + IsAuthenticated.ToString() + "\n");

            // Append Exception and its string representation
            if (Exception != null)
            {
                stringBuilder.Append("\tException = " + Exception?.ToString() + "\n");
            }
            else
            {
                stringBuilder.Append("\tException = null \n");
            }

            // The null check is needed because the second constructor can store a null collection.
            // An empty collection prints the same "null" line.
            if (Certificates != null && Certificates.Count > 0)
            {
                foreach (X509Certificate2 certificate in Certificates)
                {
                    // Only thumbprints are written, never the full certificates.
                    stringBuilder.Append("\tCertificate Thumbprint = " + certificate.Thumbprint + "\n");
                }
            }
            else
            {
                stringBuilder.Append("\tCertificates = null \n");
            }

            return stringBuilder.ToString();
        }


        public bool IsAuthenticated { get; }
        public ErrorStateEnum ErrorState { get; }
        public Exception Exception { get; }
        
        /// <summary>
        /// Gets the certificate when single certificate was returned.
        /// </summary>
        public X509Certificate2 Certificate
        {
            get
            {
                // Only an exactly single certificate is returned. For 0 or 2 and more certificates
                // the getter yields null, and callers must read Certificates instead.
                if (Certificates != null && Certificates.Count == 1)
                {
                    return Certificates[0];
                }
                return null;
            }
        }
        
        /// <summary>
        /// Gets all certificates that were authenticated.
        /// Multiple certificates are returned when the PIN is shared across multiple SmartCards.
        /// </summary>
        public X509Certificate2Collection Certificates { get; }


        /// <summary>
        /// The states combine the certificate lookup, signing and verification steps with a PIN
        /// failure. Exception pairs with a non-null Exception.
        /// </summary>
        public enum ErrorStateEnum
        {
            Successful,
            NoAuthenticationCertificate,
            MultipleAuthenticationCertificates,
            WrongKeyContainerName,
            SigningError,
            VerificationError,
            AuthenticateFailure,
            Exception
        }
    }
}
