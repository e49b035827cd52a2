/*
 * Checks certificates against a key-container naming scheme and reads names from them.
 * CheckKeyContainerName accepts a certificate only when its key usage is exactly a signing set or
 * exactly an encryption set. Its current-user key container name must also carry the matching
 * prefix and a 20-digit id that agrees with the certificate's user id when one exists, plus a
 * trailing "01" field for encryption. CompareUserIdInsideAKeyContainerNameForTwoCertificates
 * compares that id field between two certificates. The class holds no resources, and Dispose only
 * marks it disposed.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.SmartCard;

public class CertificateApi : IDisposable
{
    private readonly ILogger<SmartCardService> _logger;
    private bool _disposed;

    public CertificateApi(ILogger<SmartCardService> logger)
    {
        _logger = logger;
        _logger.LogInformation("Constructor");
    }

    public bool CheckKeyContainerName(X509Certificate2 certificate)
    {
        X509KeyUsageExtension? x509KeyUsage = null;
        try
        {
            // Finds the key usage extension by its standard OID; without it the certificate ends
            // up rejected.
            foreach (var ext in certificate.Extensions)
            {
                var oid = ext.Oid;
                if (oid != null && string.CompareOrdinal(oid.Value, "2.5.29.15") == 0)
                {
                    x509KeyUsage = (X509KeyUsageExtension)ext;
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExMessage} - on getting oid", ex.Message);
        }

        string? userId;
        try
        {
            // A missing or unreadable user id becomes empty, which later skips the id comparison
            // rather than rejecting the certificate.
            userId = certificate.GetTorderelUserId() ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExMessage} - on getting userId", ex.Message);
            userId = string.Empty;
        }

        try
        {
            if (x509KeyUsage != null)
            {
                var keyContainerName = certificate.GetKeyContainerName(StoreLocation.CurrentUser);
                var x509KeyUsageFlags = x509KeyUsage.KeyUsages;

                _logger.LogInformation("UserId: {0} KeyContainerName: {1} KeyUsageFlags: {2}", userId, keyContainerName, x509KeyUsageFlags);

                // The flags must equal DigitalSignature exactly; a certificate with any further
                // usage bit falls through to false.
                if (x509KeyUsageFlags == X509KeyUsageFlags.DigitalSignature)
                {
                    // authentication
                    if (keyContainerName.StartsWith("s;"))
                    {
                        // The "s;" prefix guarantees at least two fields, so index 1 always
                        // exists. Example: "s;12345678901234567890" passes when the user id is
                        // empty or equals that 20-digit field.
                        var keyContainerElements = keyContainerName.Split(';');
                        if (keyContainerElements[1].Length == 20 && keyContainerElements[1].All(char.IsAsciiDigit))
                        {
                            if (string.IsNullOrEmpty(userId) || keyContainerElements[1] == userId)
                            {
                                return true;
                            }
                        }
                    }
                }
                else if (x509KeyUsageFlags == (X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment))
                {
                    // encryption
                    if (keyContainerName.StartsWith("e;"))
                    {
                        var keyContainerElements = keyContainerName.Split(';');
                        if (keyContainerElements[1].Length == 20 && keyContainerElements[1].All(char.IsAsciiDigit))
                        {
                            if (string.IsNullOrEmpty(userId) || keyContainerElements[1] == userId)
                            {
                                // Example: "e;12345678901234567890;01" passes, while a name ending
                                // in ";02" or having a fourth field fails.
                                if (keyContainerElements.Length == 3 && keyContainerElements[2] == "01")
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception while reading or checking the container name is logged and yields
            // false.
            _logger.LogError("Error (Exception) - {ExMessage} - on checking keyContainer", ex.Message);
        }

        return false;
    }

    public bool CompareUserIdInsideAKeyContainerNameForTwoCertificates(X509Certificate2 authCert, X509Certificate2 cryptCert)
    {
        var keyContainerAuth = authCert.GetKeyContainerName(StoreLocation.CurrentUser);
        var keyContainerCrypt = cryptCert.GetKeyContainerName(StoreLocation.CurrentUser);

        var keyContainerElementsAuth = keyContainerAuth.Split(';');
        var keyContainerElementsCrypt = keyContainerCrypt.Split(';');


        _logger.LogInformation("KeyContainerAuth: {0} KeyContainerCrypt: {1}", keyContainerAuth, keyContainerCrypt);

        // Compares the second ';'-separated field, which is the 20-digit id in names accepted by
        // CheckKeyContainerName; both names need at least one ';' or the indexing throws.
        if (string.CompareOrdinal(keyContainerElementsAuth[1], keyContainerElementsCrypt[1]) == 0)
        {
            return true;
        }

        return false;
    }

    public string GetCommonName(X509Certificate2 cert)
    {
        var commonName = string.Empty;

        try
        {
            // Takes the first comma-separated subject part whose lowercased text contains "cn" and
            // returns what follows its first "=". Example: "CN=Test User, O=Org" gives "Test
            // User". A matching part without "=" is returned whole, and no match or any exception
            // gives an empty string.
            var strArray = cert.SubjectName.Name.Split(',');

            foreach (var str in strArray)
            {
                if (str.ToLower().Contains("cn"))
                {
                    var indexOfWert = str.IndexOf("=", StringComparison.Ordinal);
                    commonName = str.Substring(indexOfWert + 1);
                    break;
                }
            }
        }
        catch (Exception)
        {
            commonName = string.Empty;
        }

        return commonName;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Nothing to release; the flag only makes repeated calls no-ops.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
    }

    ~CertificateApi()
    {
        _logger.LogInformation("Destructor");
        Dispose(false);
    }
}
