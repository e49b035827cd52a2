using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.CalvaNor.Foundation;
using Torderel.Security.SmartVerify.SmartCard;

namespace Security.Tests.SmartCard;

public class SmartCardOperationsTests
{
    private static readonly Oid Aes256 = new("2.16.840.1.101.3.4.1.42");

    private static X509Certificate2 Certificate(string subject, X509KeyUsageFlags usage)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Exportable, so the CurrentUser store can keep the private key.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    private static SmartCardOperations Operations() => new(NullLogger<SmartCardService>.Instance);

    [Fact]
    public void EncryptCms_DecryptsWithTheKeyOfTheCertificateInTheUserStore()
    {
        using var cryptCert = Certificate("CN=Crypt, O=TORDEREL eG, C=DE", X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment);
        using var stranger = Certificate("CN=Stranger", X509KeyUsageFlags.KeyEncipherment);
        using var operations = Operations();
        using var password = new TracelessArray<byte>(Encoding.UTF8.GetBytes("geheim"));

        var cms = operations.EncryptCms(password, cryptCert, Aes256);
        var forStranger = operations.EncryptCms(password, stranger, Aes256);

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cryptCert);
        try
        {
            using var plain = operations.DecryptCms(cms);
            Assert.Equal("geheim", Encoding.UTF8.GetString(plain.Values));
            Assert.ThrowsAny<CryptographicException>(() => operations.DecryptCms(forStranger));
        }
        finally
        {
            store.Remove(cryptCert);
        }

        Assert.Throws<ArgumentException>(() => operations.EncryptCms(new TracelessArray<byte>(), cryptCert, Aes256));
        Assert.Throws<ArgumentNullException>(() => operations.DecryptCms(Array.Empty<byte>()));
    }

    [Fact]
    public void SignCms_VerifiesAndATamperedSignatureFails()
    {
        using var authCert = Certificate("CN=Max Muster, O=TORDEREL eG, C=DE", X509KeyUsageFlags.DigitalSignature);
        using var operations = Operations();

        var signed = operations.SignCms(Encoding.UTF8.GetBytes("{\"EncryptedResponse\":\"x\"}"), authCert);
        operations.VerifyCms(signed);

        signed[^1] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => operations.VerifyCms(signed));
    }

    [Fact]
    public void GetCommonName_ReturnsTheValueOfTheCnPart()
    {
        using var api = new CertificateApi(NullLogger<SmartCardService>.Instance);
        using var card = Certificate("CN=Max Muster, SERIALNUMBER=19990437, O=TORDEREL eG, C=DE", X509KeyUsageFlags.DigitalSignature);
        using var noName = Certificate("O=TORDEREL eG, C=DE", X509KeyUsageFlags.DigitalSignature);

        Assert.Equal("Max Muster", api.GetCommonName(card));
        Assert.Equal(string.Empty, api.GetCommonName(noName));
    }
}
