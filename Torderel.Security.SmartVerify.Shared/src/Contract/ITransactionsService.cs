using System.Security;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;

namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// The pending transactions as entities for the views, and the answers to them.
/// </summary>
public interface ITransactionsService
{
    event EventHandler<string>? TransactionEntityAdded;

    event EventHandler<string>? TransactionEntityRemoved;

    event EventHandler<string>? TransactionEntityExpired;

    event EventHandler<string>? TransactionEntityPosted;

    IDictionary<string, TransactionEntity> TransactionEntities { get; }

    Task<TmsApiError> RespondTransactionAsync(string transactionId, SecureString responseOrPassword);

    Task<TmsApiError> UpdateTransactionsAsync();
}
