/*
 * Performs the CMS operations around a smart card: enveloping a secret for an encryption
 * certificate, opening such an envelope, creating and checking an attached signature, and
 * verifying a PIN against the authentication certificate. Decryption relies on the platform
 * finding a private key for one of the envelope's recipients. The class keeps no state besides the
 * logger and a disposed flag.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography;
using Torderel.CalvaNor.Cryptography.X509Certificates;
using Torderel.CalvaNor.Foundation;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.SmartCard;

internal class SmartCardOperations : IDisposable
{
    private readonly ILogger<SmartCardService> _logger;
    private bool _disposed;

    public SmartCardOperations(ILogger<SmartCardService> logger)
    {
        _logger = logger;
        _logger.LogInformation("Constructor");
    }

    public byte[] EncryptCms(TracelessArray<byte> content, X509Certificate2 cryptCertificate, Oid oidToUse)
    {
        if (content == null || content.Length == 0)
        {
            throw new ArgumentException("kein Passwort vorhanden");
        }

        if (cryptCertificate == null)
        {
            throw new ArgumentException("Kein Verschlüsselungszertifikat gefunden");
        }

        if (oidToUse == null)
        {
            throw new ArgumentException("Kein symmetrischer Verschlüsselungsalgorithmus angegeben");
        }

        var recipient = new CmsRecipient(cryptCertificate);
        var contentInfo = new ContentInfo(content.Values);
        // The given OID selects the symmetric content-encryption algorithm, while the recipient's
        // key only wraps the content key.
        var ai = new AlgorithmIdentifier(oidToUse);
        var cms = new EnvelopedCms(contentInfo, ai);
        cms.Encrypt(recipient);

        // Returns the encoded EnvelopedCms, the form DecryptCms takes as input.
        return cms.Encode();
    }

    public TracelessArray<byte> DecryptCms(byte[] encryptedEnvelopedCms)
    {
        if (encryptedEnvelopedCms == null || encryptedEnvelopedCms.Length == 0)
        {
            throw new ArgumentNullException(nameof(encryptedEnvelopedCms));
        }
        var cms = new EnvelopedCms();
        cms.Decode(encryptedEnvelopedCms);
        var numOfRecipientInfos = cms.RecipientInfos.Count;
        if (numOfRecipientInfos == 0)
        {
            throw new ArgumentException("no recipients for decryption of enveloped cms available");
        }

        Exception? xDecryption = null;

        // Recipients are tried in order, and the first that decrypts ends the loop and clears the
        // stored error. Example: with two recipients where only the second has a usable key, the
        // first failure is stored, then cleared by the second success. If all fail, the last
        // exception is thrown.
        for (var i = 0; i < numOfRecipientInfos; ++i)
        {
            try
            {
                cms.Decrypt(cms.RecipientInfos[i]);
                xDecryption = null;
            }
            catch (Exception x)
            {
                xDecryption = x;
                continue;
            }

            break;
        }

        if (xDecryption != null)
        {
            throw xDecryption;
        }

        // The content array is pinned, and the handle is handed to the TracelessArray together
        // with the array.
        return new TracelessArray<byte>(cms.ContentInfo.Content, GCHandle.Alloc(cms.ContentInfo.Content, GCHandleType.Pinned));
    }

    public byte[] SignCms(byte[] content, X509Certificate2 certificate)
    {
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
        {
            Certificate = certificate,
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.3")
        };
        // false makes the signature attached, so the content is encoded inside the result that
        // VerifyCms decodes.
        var signedCms = new SignedCms(new ContentInfo(content), false);
        // Passing false for silent allows the platform to prompt the user during signing.
        signedCms.ComputeSignature(signer, false);
        return signedCms.Encode();
    }

    public void VerifyCms(byte[] signatureResult)
    {
        var signedCms = new SignedCms();
        signedCms.Decode(signatureResult);
        // verifySignatureOnly false checks the signature and also the signer's certificate chain.
        signedCms.CheckSignature(false);
    }

    public void Authentication(X509Certificate2 authCert, SecureString pin)
    {
        try
        {
            // An empty SecureString counts as no PIN and takes the AllowSilent path.
            if (pin != null && pin.Length > 0)
            {
                authCert.VerifySmartcardPin(pin, SilentMode.Silent, StoreLocation.CurrentUser);
            }
            else
            {
                authCert.VerifySmartcardPin(SilentMode.AllowSilent, StoreLocation.CurrentUser);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and rethrown unchanged, so callers still see the original
            // error.
            _logger.LogError("Error (Exception) - {ExMessage} - on Authentication", ex.Message);
            throw;
        }
    }

    public void Dispose()
    {
        _logger.LogInformation("Dispose");
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
    }

    ~SmartCardOperations()
    {
        Dispose(false);
    }
}
