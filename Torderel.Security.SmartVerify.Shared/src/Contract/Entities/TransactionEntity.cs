namespace Torderel.Security.SmartVerify.Shared.Contract.Entities;

/// <summary>
/// A pending transaction as the views show it. ValidTo is in UTC.
/// </summary>
public abstract class TransactionEntity
{
    protected TransactionEntity(
        string id,
        DateTime validTo,
        string title,
        string description,
        string confirmButtonText,
        string declineButtonText,
        string confirmText,
        string declineText,
        string timeoutText,
        IEnumerable<TransactionValueEntity> overviewValueEntities,
        IEnumerable<TransactionValueEntity> valueEntities)
    {
        Id = id;
        ValidTo = validTo;
        Title = title;
        Description = description;
        ConfirmButtonText = confirmButtonText;
        DeclineButtonText = declineButtonText;
        ConfirmText = confirmText;
        DeclineText = declineText;
        TimeoutText = timeoutText;
        OverviewValueEntities = overviewValueEntities;
        ValueEntities = valueEntities;
    }

    public string Id { get; }

    public DateTime ValidTo { get; }

    public string Title { get; }

    public string Description { get; }

    public string ConfirmButtonText { get; }

    public string DeclineButtonText { get; }

    public string ConfirmText { get; }

    public string DeclineText { get; }

    public string TimeoutText { get; }

    /// <summary>
    /// The values shown in the overview row.
    /// </summary>
    public IEnumerable<TransactionValueEntity> OverviewValueEntities { get; }

    /// <summary>
    /// The values shown on the transaction's own page.
    /// </summary>
    public IEnumerable<TransactionValueEntity> ValueEntities { get; }
}
