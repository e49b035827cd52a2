using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// Result of a card login: the error state, the certificates to choose from when the card holds
/// several, and the card's message when it failed with an exception.
/// </summary>
public class AuthenticateResult
{
    public AuthenticateResult(ErrorStateEnum errorState)
    {
        ErrorState = errorState;
    }

    public AuthenticateResult(ErrorStateEnum errorState, X509Certificate2Collection certificates)
        : this(errorState)
    {
        Certificates = certificates;
    }

    public AuthenticateResult(ErrorStateEnum errorState, string smartCardExceptionMessage)
        : this(errorState)
    {
        SmartCardExceptionMessage = smartCardExceptionMessage;
    }

    public ErrorStateEnum ErrorState { get; }

    public X509Certificate2Collection? Certificates { get; }

    public string SmartCardExceptionMessage { get; } = string.Empty;

    public enum ErrorStateEnum
    {
        Successful,
        NoAuthenticationCertificate,
        MultipleAuthenticationCertificates,
        WrongKeyContainerName,
        SigningError,
        VerificationError,
        AuthenticateFailure,
        UserNameFailure,
        Exception
    }
}
