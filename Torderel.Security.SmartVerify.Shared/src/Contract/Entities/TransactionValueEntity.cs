namespace Torderel.Security.SmartVerify.Shared.Contract.Entities;

/// <summary>
/// One line of a transaction: its title and text.
/// </summary>
public class TransactionValueEntity
{
    public TransactionValueEntity(string title, string text)
    {
        Title = title;
        Text = text;
    }

    public string Title { get; }

    public string Text { get; }
}
