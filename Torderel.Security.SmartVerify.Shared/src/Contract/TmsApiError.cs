namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// Outcome of a call to the TMS server. The names are also handed on as strings in place of an
/// access token.
/// </summary>
public enum TmsApiError
{
    None,
    Successful,
    NotSuccessful,
    Authentication,
    HttpRequest,
    Deserialize,
    TimeDifference,
    InvalidGrant,
    ConnectionFailure,
    InvalidTorderelCertificate,
    RequestOrdersFailed,
    ServerFailure,
    ServerFailureDhcRequestWrong,
    SystemTimeFailure
}
