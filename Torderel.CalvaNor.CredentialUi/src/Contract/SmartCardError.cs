/*
 * Describes why a smart card step failed, with an optional error code and remaining attempt count.
 */
#nullable enable

namespace Torderel.CalvaNor.CredentialUi.Contract
{
    public enum SmartCardErrorReason
    {
        PinInvalid,
        PinInvalidLength,
        PinsNotMatching,
        Timeout,
        Unknown
    }

    public readonly record struct SmartCardError(
        SmartCardErrorReason Reason,
        int? ErrorCode = null,
        uint? RemainingAttempts = null);
}
