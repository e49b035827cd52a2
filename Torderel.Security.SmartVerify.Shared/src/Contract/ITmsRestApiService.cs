using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;

namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// The pending transactions of the TMS server and the posting of their answers.
/// </summary>
public interface ITmsRestApiService
{
    /// <summary>
    /// Raised after the transaction has been put into <see cref="Transactions"/>.
    /// </summary>
    event EventHandler<(string Id, Transaction Transaction)> TransactionAdded;

    /// <summary>
    /// Raised after the transaction has been taken out of <see cref="Transactions"/>.
    /// </summary>
    event EventHandler<string> TransactionRemoved;

    IReadOnlyDictionary<string, (Transaction Transaction, string TransactionHash)> Transactions { get; }

    Task<TmsApiError> UpdateTransactionsAsync();

    Task<TmsApiError> PostValidateTransactionAsync(string transactionId, ClientResponse clientResponse);
}
