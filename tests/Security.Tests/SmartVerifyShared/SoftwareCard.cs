/*
 * Implements the smart-card service interface entirely in memory, so tests can drive the real
 * adapter and services without a card reader. The constructor makes a self-signed certificate, and
 * Sign, EncryptPassword and DecryptPassword all use it, so a password encrypted by one instance
 * decrypts only with that same instance. Authenticate and GetUserName return whatever the test has
 * put into NextAuthenticateResponse and UserNameState, and the Raise overloads fire the card and
 * keyboard events whenever a test calls them. CountingTimeout replaces the interaction timeout
 * with a start counter and a manual TimeOut trigger.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.Security.SmartVerify.SmartCard;
using Torderel.Security.SmartVerify.SmartCard.Contract;

namespace Security.Tests.SmartVerifyShared;

/// <summary>
/// A smart card in software for the tests: a certificate made with CertificateRequest, the CMS
/// operations of 013's SmartCardOperations used as SmartCardService uses them (AES-256 envelope,
/// signature, Base64), and the login responses and events the test sets.
/// </summary>
internal sealed class SoftwareCard : ISmartCardService
{
    private readonly SmartCardOperations operations = new(NullLogger<SmartCardService>.Instance);

    public SoftwareCard(string subject = "CN=Erika Mustermann")
    {
        // The certificate from CreateSelfSigned comes with the private key attached, which Sign
        // and DecryptPassword rely on after this key object is disposed.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from one day before to one day after now, so small clock differences during a run
        // do not make it expired or not yet valid.
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    public X509Certificate2 Certificate { get; }

    /// <summary>
    /// Null: a successful login with a copy of the certificate (the adapter disposes it on logout).
    /// </summary>
    public AuthenticateResponse? NextAuthenticateResponse { get; set; }

    public UserNameResponse.ErrorStateEnum UserNameState { get; set; } = UserNameResponse.ErrorStateEnum.Successful;

    public event EventHandler<SmartCardState>? SmartCardStateChanged;

    public event EventHandler<KeyboardMode>? KeyboardModeChanged;

    public bool IsCalvaNorAvailable => true;

    public void Raise(SmartCardState state) => SmartCardStateChanged?.Invoke(this, state);

    public void Raise(KeyboardMode mode) => KeyboardModeChanged?.Invoke(this, mode);

    /// <summary>
    /// The PIN and certificate arguments are ignored. Loading from RawData yields a new public-only
    /// instance, so disposing it leaves Certificate and its private key untouched.
    /// </summary>
    public AuthenticateResponse Authenticate(SecureString pin, X509Certificate2 certificate) =>
        NextAuthenticateResponse ?? new(AuthenticateResponse.ErrorStateEnum.Successful, true, null, X509CertificateLoader.LoadCertificate(Certificate.RawData));

    /// <summary>
    /// The exception is passed whatever UserNameState is; only the state tells the caller whether
    /// the exception applies.
    /// </summary>
    public UserNameResponse GetUserName() => new(UserNameState, "Erika Mustermann", new InvalidOperationException("no name"));

    public EncryptResponse Encrypt(SecureString text, string pubCert)
    {
        // pubCert is certificate text turned into UTF-8 bytes, so it has to be in an encoding the
        // loader accepts, such as PEM.
        var recipient = X509CertificateLoader.LoadCertificate(Encoding.UTF8.GetBytes(pubCert));
        return new(EncryptResponse.ErrorStateEnum.Successful, Convert.ToBase64String(EncryptCms(text, recipient)), null);
    }

    public SignResponse Sign(byte[] dataToSign) =>
        new(SignResponse.ErrorStateEnum.Successful, Convert.ToBase64String(operations.SignCms(dataToSign, Certificate)), null);

    /// <summary>
    /// Unlike Encrypt, this returns raw CMS bytes, not Base64, and the recipient is the card's own
    /// certificate, which is what lets DecryptPassword open it.
    /// </summary>
    public EncryptPasswordResponse EncryptPassword(SecureString plaintextPassword) =>
        new(EncryptPasswordResponse.ErrorStateEnum.Successful, EncryptCms(plaintextPassword, Certificate), null);

    public DecryptPasswordResponse DecryptPassword(byte[] encryptedPasswordCms)
    {
        var envelopedCms = new EnvelopedCms();
        envelopedCms.Decode(encryptedPasswordCms);
        // Decrypt looks for a recipient matching Certificate and needs its private key; an
        // envelope made for another certificate fails here with an exception.
        envelopedCms.Decrypt(new X509Certificate2Collection(Certificate));
        return new(DecryptPasswordResponse.ErrorStateEnum.Successful, envelopedCms.ContentInfo.Content.ToSecureString(Encoding.UTF8), null);
    }

    /// <summary>
    /// Any test path that reaches verification fails with this exception.
    /// </summary>
    public VerifyResponse Verify(SignResponse signedResponse) => throw new NotSupportedException();

    private byte[] EncryptCms(SecureString text, X509Certificate2 recipient)
    {
        // The plain bytes are disposed as soon as the envelope is built; the OID is passed to
        // EncryptCms unchanged.
        using var bytes = text.ToUnprotectedBytes(Encoding.UTF8);
        return operations.EncryptCms(bytes, recipient, new Oid("2.16.840.1.101.3.4.1.42"));
    }
}

/// <summary>
/// The interaction timeout without its WPF timer: counts the starts.
/// </summary>
internal sealed class CountingTimeout : Torderel.Security.SmartVerify.Shared.Contract.IInteractionTimeoutService
{
    public int Starts { get; private set; }

    public event EventHandler<bool>? IsTimedOutChanged;

    public void NotifyAnUserInteraction()
    {
    }

    /// <summary>
    /// Only counts; no timer runs, so nothing times out unless a test calls TimeOut.
    /// </summary>
    public void StartTimeoutTimer() => Starts++;

    /// <summary>
    /// Raises the event synchronously with true.
    /// </summary>
    public void TimeOut() => IsTimedOutChanged?.Invoke(this, true);

    public void Dispose()
    {
    }
}
