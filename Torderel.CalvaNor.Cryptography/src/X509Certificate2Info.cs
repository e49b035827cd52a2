using Torderel.CalvaNor.Cryptography.X509Certificates;

using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// Wrapper for type <see cref="X509Certificate2"/>. Allow easy null checking.
/// A class which encapsulates a quantity of available properties present in an x509 certificate via
/// a newly defined interface. This class becomes obsolete, if all needed properties will be provided
/// by the .NET core class X509Certificate2 ... 
/// </summary>
public class X509Certificate2Info
{
    /// <summary>
    /// Null is accepted on purpose, so a missing certificate can be wrapped and still be queried
    /// without null checks at each call.
    /// </summary>
    internal X509Certificate2Info(X509Certificate2? x509Certificate2)
    {
        X509Certificate2 = x509Certificate2;
    }

    /// <summary>
    /// Kept private so callers only reach the certificate through the null-tolerant members below.
    /// </summary>
    private X509Certificate2? X509Certificate2 { get; }

    /// <summary>
    /// User id part of the certificate's SerialNumber. Null if the certificate does not exist.
    /// decodes the actual "TORDEREL-UserId" oid value of certificate into a string. The oid's value is assumend to be nvarchar encoded. 
    /// </summary>
    public string? TorderelUserId => X509Certificate2?.GetTorderelUserId();

    /// <inheritdoc cref="X509Certificate2.Issuer"/>
    public string? Issuer => X509Certificate2?.Issuer;

    /// <inheritdoc cref="X509Certificate2.IssuerName"/>
    public X500DistinguishedName? IssuerName => X509Certificate2?.IssuerName;

    /// <inheritdoc cref="X509Certificate2.Subject"/>
    public string? Subject => X509Certificate2?.Subject;

    /// <inheritdoc cref="X509Certificate2.SubjectName"/>
    public X500DistinguishedName? SubjectName => X509Certificate2?.SubjectName;

    /// <inheritdoc cref="X509Certificate2.SerialNumber"/>
    public string? SerialNumber => X509Certificate2?.SerialNumber;

    /// <inheritdoc cref="X509Certificate2.Thumbprint"/>
    public string? Thumbprint => X509Certificate2?.Thumbprint;

    /// <inheritdoc cref="X509Certificate2.NotBefore"/>
    public System.DateTime NotBefore => X509Certificate2 != null ? X509Certificate2.NotBefore : default;

    /// <inheritdoc cref="X509Certificate2.NotAfter"/>
    public System.DateTime NotAfter => X509Certificate2 != null ? X509Certificate2.NotAfter : default;

    /// <inheritdoc cref="X509Certificate2.Extensions"/>
    public X509ExtensionCollection? Extensions => X509Certificate2?.Extensions;

    /// <inheritdoc cref="X509Certificate2.RawData"/>
    public byte[]? RawData => X509Certificate2?.RawData;

    /// <summary>
    /// True if current instance <see cref="X509Certificate2Info"/> has an X509Certificate2.
    /// This is false when the key had no certificate. The string properties are then null and
    /// the dates are default(DateTime).
    /// </summary>
    public bool HasCertificate => X509Certificate2 != null;

    /// <summary>
    /// Returns true, if the certificate exists and the result of X509Certificate2Collection.Find for the specified parameters contains only one single
    /// certificate. Otherwise, false will be returned.
    /// </summary>
    /// <param name="findType"><see cref="X509FindType"/>.</param>
    /// <param name="findValue">The findValue depends on <see cref="X509FindType"/>.</param>
    /// <param name="validOnly">True to indicate that only valid certificates should be returned in the collection.</param>
    public bool HasAttribute(X509FindType findType, object findValue, bool validOnly)
    {
        // A wrapper with no certificate never has an attribute, so this answers false instead of
        // building an empty collection.
        if (!HasCertificate)
        {
            return false;
        }

        // The collection holds only this one certificate, so Find can return zero or one match and
        // "== 1" means this certificate matched.
        X509Certificate2Collection collection = new(X509Certificate2!);

        return collection.Find(findType, findValue, validOnly).Count == 1;
    }
}
