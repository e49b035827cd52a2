using Torderel.CalvaNor.Cryptography.X509Certificates;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    /// A class which encapsulates a quantity of available properties present in an x509 certificate via
    /// a newly defined interface. This class becomes obsolete, if all needed properties will be provided
    /// by the .NET core class X509Certificate2 ... 
    /// </summary>
    public class X509Certificate2Info
    {
        /// <returns>nullable certificate (check for null needed)</returns>
        internal X509Certificate2Info(X509Certificate2? x509Certificate2)
        {
            X509Certificate2 = x509Certificate2 /* do not throw if null */;
        }

        /// <summary>
        /// The X.509 certificate.
        /// </summary>
        private X509Certificate2? X509Certificate2 { get; }

        /// <summary>
        /// decodes the actual "TORDEREL-UserId" oid value of certificate into a string. The oid's value is assumend to be nvarchar encoded. 
        /// </summary>
        public string? TorderelUserId => X509Certificate2?.GetTorderelUserId();

        /// <summary>
        /// An issuer distiguished name.
        /// </summary>
        public string? Issuer => X509Certificate2?.Issuer;

        /// <summary>
        /// An issuer distiguished name object.
        /// </summary>
        public X500DistinguishedName? IssuerName => X509Certificate2?.IssuerName;

        /// <summary>
        /// A subject distiguished name.
        /// </summary>
        public string? Subject => X509Certificate2?.Subject;

        /// <summary>
        /// A subject distiguished name.
        /// </summary>
        public X500DistinguishedName? SubjectName => X509Certificate2?.SubjectName;

        /// <summary>
        /// An X509 certificate serial number value represented as an hexadecimal string
        /// </summary>
        public string? SerialNumber => X509Certificate2?.SerialNumber;

        /// <summary>
        /// An X509 certificate thumbprint value represented as an hexadecimal string
        /// </summary>
        public string? Thumbprint => X509Certificate2?.Thumbprint;

        /// <summary>
        /// The minimum validity date.
        /// </summary>
        public DateTime NotBefore => X509Certificate2 is not null ? X509Certificate2.NotBefore : new DateTime();

        /// <summary>
        /// The maximum validity date.
        /// </summary>
        public DateTime NotAfter => X509Certificate2 is not null ? X509Certificate2.NotAfter : new DateTime();

        /// <summary>
        /// A collection of extensions present in a X509 certificate.
        /// </summary>
        public X509ExtensionCollection? Extensions => X509Certificate2?.Extensions;

        /// <summary>
        /// Byte representation of the X509 certificate.
        /// </summary>
        public byte[]? RawData => X509Certificate2?.RawData;

        /// <summary>
        /// This is false when the key had no certificate. The string properties are then null and
        /// the dates are default(DateTime).
        /// </summary>
        public bool HasCertificate => X509Certificate2 != null;

        /// <summary>
        /// Checks a defined attribute in current X509 certificate
        /// </summary>
        ///
        /// <param name="findType">Attribute to be compared with</param>
        /// <param name="findValue">The attribute's value</param>
        /// <param name="validOnly">If the certificate is still valid at its effective date</param>
        public bool HasAttribute(X509FindType findType, object findValue, bool validOnly)
        {
            // A key without a certificate never matches any attribute.
            if (!this.HasCertificate) return false;

            var certificateCollection = new X509Certificate2Collection(X509Certificate2!); // HasCertificate --> not null here

            // The collection holds only one certificate, so a count of 1 means this certificate
            // matches.
            return 1 == certificateCollection.Find(findType, findValue, validOnly).Count;
        }
    }
}
