/*
 * Carries the outcome of a certificate search: an error state plus the matching certificates.
 * Certificate yields a value only when the collection holds exactly one entry, so NoCertificate
 * and MultipleCertificates responses give null there and callers must read ErrorState or
 * Certificates.
 */
using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.SmartCard;

public class CertResponse
{
    public enum ErrorStateEnum
    {
        Successful,
        NoCertificate,
        MultipleCertificates
    }

    public CertResponse(ErrorStateEnum errorStateEnum, X509Certificate2Collection? certificates)
    {
        ErrorState = errorStateEnum;
        Certificates = certificates;
    }

    /// <summary>
    /// Wraps the single certificate in a one-element collection, which is what makes Certificate
    /// return it.
    /// </summary>
    public CertResponse(X509Certificate2 certificate) : this(ErrorStateEnum.Successful, [certificate])
    {
    }

    public ErrorStateEnum ErrorState { get; }

    public X509Certificate2? Certificate
    {
        get
        {
            if (Certificates is { Count: 1 })
                return Certificates[0];
            return null;
        }
    }

    public X509Certificate2Collection? Certificates { get; }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("\n\n");
        sb.Append("CertResponse:" + "\n");
        sb.Append("\tErrorState = " + ErrorState + "\n");

        if (Certificate != null)
        {
            sb.Append("\tCertificate Thumbprint = " + Certificate.Thumbprint + "\n");
        }
        else
        {
            sb.Append("\tCertificate = null " + "\n");
        }

        return sb.ToString();
    }
}
