/*
 * Adds nothing to TransactionEntity, so only its type marks a transaction as a confirmation.
 */
namespace Torderel.Security.SmartVerify.Shared.Contract.Entities;

/// <summary>
/// A transaction of type "confirmation".
/// </summary>
public class ConfirmationTransactionEntity : TransactionEntity
{
    /// <summary>
    /// Passes all arguments unchanged to the base constructor, which stores the button titles and
    /// the three messages as ConfirmButtonText, DeclineButtonText, ConfirmText, DeclineText and
    /// TimeoutText.
    /// </summary>
    public ConfirmationTransactionEntity(string id, DateTime validTo, string title, string description,
        string confirmBtnTitle, string declineBtnTitle, string confirmMessage, string declineMessage, string timeoutMessage,
        IEnumerable<TransactionValueEntity> overview, IEnumerable<TransactionValueEntity> values)
        : base(id, validTo, title, description, confirmBtnTitle, declineBtnTitle, confirmMessage, declineMessage, timeoutMessage, overview, values)
    {
    }
}
