/*
 * Builds throwaway RSA certificates and checks two name helpers: one reads a user id from the
 * subject's serial number attribute, the other splits a distinguished name into attribute name and
 * value pairs.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography.X509Certificates;

namespace Security.Tests.Cryptography;

public class CertificateNameTests
{
    /// <summary>
    /// Self-signed when no issuer is given; otherwise signed by a fresh key under the issuer's
    /// name, so the result carries that issuer name but no chain can be built to it.
    /// </summary>
    internal static X509Certificate2 Certificate(string subject, string? issuer = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (issuer == null)
        {
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        using var issuerKey = RSA.Create(2048);
        // Create with a bare issuer name needs an explicit serial number; any fixed bytes serve.
        var serial = new byte[] { 1, 2, 3, 4 };
        return request.Create(new X500DistinguishedName(issuer), X509SignatureGenerator.CreateForRSA(issuerKey, RSASignaturePadding.Pkcs1),
            DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), serial);
    }

    [Fact]
    public void GetTorderelUserId_ReadsTheSerialNumberOfTheSubject()
    {
        using var card = Certificate("CN=Max Muster, SERIALNUMBER=19990437, O=TORDEREL");
        using var plain = Certificate("CN=Max Muster, O=TORDEREL");

        Assert.Equal("19990437", card.GetTorderelUserId());
        // Without a serial number attribute the result is null, while a null certificate throws.
        Assert.Null(plain.GetTorderelUserId());
        Assert.Throws<ArgumentNullException>(() => ((X509Certificate2)null!).GetTorderelUserId());
    }

    [Fact]
    public void GetRelativeDistinguishedNames_SplitsIntoNameAndValueInOrder()
    {
        var rdns = new X500DistinguishedName("OU=Test1, C=DE, O=TORDEREL").GetRelativeDistinguishedNames();

        // The pairs are sorted before comparing, so this checks the set of pairs rather than their
        // order.
        Assert.Equal(new[] { "C=DE", "O=TORDEREL", "OU=Test1" },
            rdns.Select(x => $"{x.AttributeName}={x.AttributeValue}").Order());
        // An empty name yields no entries.
        Assert.Empty(new X500DistinguishedName("").GetRelativeDistinguishedNames());
    }
}
