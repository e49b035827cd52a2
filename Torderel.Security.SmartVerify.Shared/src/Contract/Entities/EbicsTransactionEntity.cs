namespace Torderel.Security.SmartVerify.Shared.Contract.Entities;

/// <summary>
/// A transaction of type "ebics": released with the password of the EBICS key.
/// </summary>
public class EbicsTransactionEntity : TransactionEntity
{
    public EbicsTransactionEntity(string id, string ebicsId, string title, string description,
        string confirmBtnTitle, string declineBtnTitle, string confirmMessage, string declineMessage, string timeoutMessage,
        string ebicsName, bool enforcePassword, DateTime validTo,
        IEnumerable<TransactionValueEntity> overview, IEnumerable<TransactionValueEntity> values)
        : base(id, validTo, title, description, confirmBtnTitle, declineBtnTitle, confirmMessage, declineMessage, timeoutMessage, overview, values)
    {
        EbicsId = ebicsId;
        EbicsName = ebicsName;
        EnforcePassword = enforcePassword;
    }

    public string EbicsId { get; }

    public string EbicsName { get; }

    /// <summary>
    /// The password must be typed; a saved one is not offered.
    /// </summary>
    public bool EnforcePassword { get; }
}
