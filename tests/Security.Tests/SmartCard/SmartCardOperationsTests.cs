/*
 * Exercises the CMS helpers of SmartCardOperations and CertificateApi.GetCommonName with
 * certificates made on the fly. For decryption, the recipient certificate with its private key
 * sits in the current user's personal store only while decrypting. For verification, a test CA
 * sits in the current user's root store, and a loopback HTTP listener serves that CA's revocation
 * list. Tampering, an untrusted signer and empty inputs must throw.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.CalvaNor.Foundation;
using Torderel.Security.SmartVerify.SmartCard;

namespace Security.Tests.SmartCard;

public class SmartCardOperationsTests
{
    /// <summary>
    /// Passed to EncryptCms as the content encryption algorithm.
    /// </summary>
    private static readonly Oid Aes256 = new("2.16.840.1.101.3.4.1.42");

    /// <summary>
    /// Self-signed RSA-2048 certificate, valid from one day back to one day ahead, with a critical
    /// key-usage extension. It is reloaded from PFX so the returned instance carries its private
    /// key independently of the disposed original.
    /// </summary>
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

        // Both messages are encrypted before either certificate is in a store, so encrypting needs
        // only the public certificate.
        var cms = operations.EncryptCms(password, cryptCert, Aes256);
        var forStranger = operations.EncryptCms(password, stranger, Aes256);

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The stranger's certificate is never added, so of the two messages only cms can be
        // decrypted here.
        store.Add(cryptCert);
        try
        {
            using var plain = operations.DecryptCms(cms);
            Assert.Equal("geheim", Encoding.UTF8.GetString(plain.Values));
            Assert.ThrowsAny<CryptographicException>(() => operations.DecryptCms(forStranger));
        }
        finally
        {
            // Removal in finally leaves the user's store as it was even when an assertion fails.
            store.Remove(cryptCert);
        }

        // Empty plaintext is rejected with ArgumentException, and empty CMS bytes with
        // ArgumentNullException.
        Assert.Throws<ArgumentException>(() => operations.EncryptCms(new TracelessArray<byte>(), cryptCert, Aes256));
        Assert.Throws<ArgumentNullException>(() => operations.DecryptCms(Array.Empty<byte>()));
    }

    [Fact]
    public async Task SignCms_VerifiesForATrustedIssuerAndATamperedOrSelfMadeSignatureFails()
    {
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Test CA, O=TORDEREL eG, C=DE", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a CA without a path length limit, as a critical extension.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-2), DateTimeOffset.Now.AddDays(2));
        // The chain check asks for the issuer's revocation list; a listener on 127.0.0.1 serves an empty one.
        var portFinder = new TcpListener(IPAddress.Loopback, 0);
        portFinder.Start();
        var crlUri = $"http://127.0.0.1:{((IPEndPoint)portFinder.LocalEndpoint).Port}/ca.crl";
        portFinder.Stop();
        // CRL number 1, next update one day ahead, and no revoked entries.
        var crl = new CertificateRevocationListBuilder().Build(ca, 1, DateTimeOffset.Now.AddDays(1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var crlServer = new HttpListener();
        // The prefix is the URI without the file name, so it ends in "/" as HttpListener requires.
        crlServer.Prefixes.Add(crlUri[..^"ca.crl".Length]);
        crlServer.Start();
        // Answers every request with the same CRL whatever its path, until the listener stops.
        _ = Task.Run(async () =>
        {
            while (crlServer.IsListening)
            {
                var context = await crlServer.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(crl);
                context.Response.Close();
            }
        });
        using var userKey = RSA.Create(2048);
        var userRequest = new CertificateRequest("CN=Max Muster, O=TORDEREL eG, C=DE", userKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        userRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // The distribution point sends the chain check for this certificate to the local listener.
        userRequest.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([crlUri]));
        // Issued and signed by the CA with serial bytes 1, 2, 3, 4. Its one-day window lies inside
        // the CA's two-day one.
        using var issued = userRequest.Create(ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), [1, 2, 3, 4]);
        // Create returns only the public certificate; the private key is attached so SignCms can
        // sign with it.
        using var authCert = issued.CopyWithPrivateKey(userKey);
        // Same subject as authCert but not chained to the CA, so its signature must not verify.
        using var selfMade = Certificate("CN=Max Muster, O=TORDEREL eG, C=DE", X509KeyUsageFlags.DigitalSignature);
        using var operations = Operations();
        var content = Encoding.UTF8.GetBytes("{\"EncryptedResponse\":\"x\"}");

        // Signing happens before the CA is trusted; only verification needs the chain.
        var signed = operations.SignCms(content, authCert);
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Add(ca);
        try
        {
            await Task.Run(() => operations.VerifyCms(signed));
        }
        finally
        {
            root.Remove(ca);
        }

        Assert.ThrowsAny<CryptographicException>(() => operations.VerifyCms(operations.SignCms(content, selfMade)));
        // Flips the lowest bit of the last byte of the encoded message, and verification must then
        // throw.
        signed[^1] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => operations.VerifyCms(signed));
    }

    [Fact]
    public void GetCommonName_ReturnsTheValueOfTheCnPart()
    {
        // From a subject with CN followed by SERIALNUMBER, O and C, GetCommonName returns just the
        // CN's value; without a CN it returns an empty string rather than null.
        using var api = new CertificateApi(NullLogger<SmartCardService>.Instance);
        using var card = Certificate("CN=Max Muster, SERIALNUMBER=19990437, O=TORDEREL eG, C=DE", X509KeyUsageFlags.DigitalSignature);
        using var noName = Certificate("O=TORDEREL eG, C=DE", X509KeyUsageFlags.DigitalSignature);

        Assert.Equal("Max Muster", api.GetCommonName(card));
        Assert.Equal(string.Empty, api.GetCommonName(noName));
    }
}
