/*
 * Each request first asks the authentication token service for an access token, then builds its
 * URI from the stage-mapped base address and a configured path. It sends the request through the
 * HttpClient of the HTTP client service. UpdateTransactionsAsync brings the in-memory dictionary
 * in line with the server's list and raises TransactionRemoved before TransactionAdded.
 * PostValidateTransactionAsync posts one answer and leaves the dictionary as it is. Both go
 * through SendAsync, which turns token, status and transport failures into TmsApiError values and
 * returns None on success.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Torderel.CalvaNor.Info;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torderel.Security.SmartVerify.Shared.Services;

/// <summary>
/// Keeps the pending transactions of the TMS server and posts the answers to them, each request
/// with the access token of the logged-in card. Continues on the caller's context, so the events
/// come on the UI thread.
/// </summary>
public class TmsRestApiService : ITmsRestApiService
{
    /// <summary>
    /// Contains compares ordinally and case-sensitively, so "Ebics" counts as unknown. A stored
    /// transaction whose listing now has an unknown type is removed, because the removal step only
    /// sees the filtered ids.
    /// </summary>
    private static readonly string[] knownTransactionTypes = { "confirmation", "ebics", "konto" };

    private readonly IAuthenticationTokenService authenticationTokenService;
    private readonly IHttpClientService httpClientService;
    private readonly ILogger<TmsRestApiService> logger;
    private readonly IOptions<TmsRestApiServiceOptions> options;
    /// <summary>
    /// Keyed by transaction id; the hash is kept so an answer can carry the hash the server listed
    /// with the transaction.
    /// </summary>
    private readonly Dictionary<string, (Transaction Transaction, string TransactionHash)> transactions = new();

    public TmsRestApiService(ILogger<TmsRestApiService> logger,
        IOptions<TmsRestApiServiceOptions> options,
        IAuthenticationTokenService authenticationTokenService,
        IHttpClientService httpClientService)
    {
        this.logger = logger;
        this.options = options;
        this.authenticationTokenService = authenticationTokenService;
        this.httpClientService = httpClientService;
        logger.LogInformation("Constructor");
    }

    public event EventHandler<(string Id, Transaction Transaction)>? TransactionAdded;

    public event EventHandler<string>? TransactionRemoved;

    /// <summary>
    /// This is the live dictionary, not a copy, so its contents change on the next successful
    /// UpdateTransactionsAsync.
    /// </summary>
    public IReadOnlyDictionary<string, (Transaction Transaction, string TransactionHash)> Transactions => transactions;

    /// <summary>
    /// Gets the pending transactions: the ones no longer listed are removed, new ones added;
    /// transactions of an unknown type are left out.
    /// </summary>
    public async Task<TmsApiError> UpdateTransactionsAsync()
    {
        logger.LogInformation("Begin: {0}", nameof(UpdateTransactionsAsync));
        List<PendingTransaction>? pendingTransactions = null;
        // The callback runs only after a success status. A JSON body of "null" leaves the list
        // null, so the result is None and nothing changes. A malformed body throws JsonException,
        // which SendAsync turns into ServerFailure.
        var result = await SendAsync(HttpMethod.Get, options.Value.TransactionsPath, null, async response =>
        {
            pendingTransactions = await response.Content.ReadFromJsonAsync<List<PendingTransaction>>().ConfigureAwait(true);
        }, TmsApiError.RequestOrdersFailed).ConfigureAwait(true);

        // Any failure leaves the stored transactions and their events untouched, so a lost
        // connection does not empty the list.
        if (result == TmsApiError.None && pendingTransactions != null)
        {
            var listed = pendingTransactions
                .Where(pendingTransaction => knownTransactionTypes.Contains(pendingTransaction.Transaction.TransactionData.TransactionType))
                .ToList();
            var listedIds = listed.Select(pendingTransaction => pendingTransaction.Transaction.TransactionData.TransactionId).ToHashSet();
            // ToList takes the ids before removing them, because removing while enumerating Keys
            // would throw InvalidOperationException.
            foreach (var id in transactions.Keys.Where(id => !listedIds.Contains(id)).ToList())
            {
                transactions.Remove(id);
                TransactionRemoved?.Invoke(this, id);
            }

            foreach (var pendingTransaction in listed)
            {
                var id = pendingTransaction.Transaction.TransactionData.TransactionId;
                // An id already stored keeps its first transaction and hash and raises no event.
                // If one response lists an id twice, only the first entry is added.
                if (transactions.TryAdd(id, (pendingTransaction.Transaction, pendingTransaction.TransactionHash)))
                {
                    TransactionAdded?.Invoke(this, (id, pendingTransaction.Transaction));
                }
            }
        }

        logger.LogInformation("End: {0} {1}", nameof(UpdateTransactionsAsync), result);
        return result;
    }

    public async Task<TmsApiError> PostValidateTransactionAsync(string transactionId, ClientResponse clientResponse)
    {
        logger.LogInformation("Begin: {0} {1}", nameof(PostValidateTransactionAsync), transactionId);
        // Escaping keeps the id within one path segment; for example, "a/b" becomes "a%2Fb" and
        // cannot point at another path.
        var path = string.Format(System.Globalization.CultureInfo.InvariantCulture, options.Value.ValidateTransactionPath, Uri.EscapeDataString(transactionId));
        // No body is read. A refused answer yields ServerFailure because that is the requestError
        // passed here.
        var result = await SendAsync(HttpMethod.Post, path, JsonContent.Create(clientResponse), _ => Task.CompletedTask, TmsApiError.ServerFailure)
            .ConfigureAwait(true);
        logger.LogInformation("End: {0} {1}", nameof(PostValidateTransactionAsync), result);
        return result;
    }

    /// <summary>
    /// Sends one request with the access token. Token errors and failed requests become the
    /// errors the overview shows: a clock off by more than the server allows SystemTimeFailure, a
    /// refused card certificate InvalidTorderelCertificate, no connection ConnectionFailure, a
    /// refused request <paramref name="requestError"/>, everything else ServerFailure.
    /// </summary>
    private async Task<TmsApiError> SendAsync(HttpMethod method, string path, HttpContent? content,
        Func<HttpResponseMessage, Task> readResponse, TmsApiError requestError)
    {
        var accessToken = await authenticationTokenService.GetAccessTokenAsync().ConfigureAwait(true);
        // The token service hands back either a token or the name of a TmsApiError. Enum.IsDefined
        // on a string matches names case-sensitively, so "TimeDifference" maps to
        // SystemTimeFailure and an empty token to NotSuccessful, which falls through to
        // ServerFailure.
        if (string.IsNullOrWhiteSpace(accessToken) || Enum.IsDefined(typeof(TmsApiError), accessToken))
        {
            var tokenError = string.IsNullOrWhiteSpace(accessToken) ? TmsApiError.NotSuccessful : Enum.Parse<TmsApiError>(accessToken);
            logger.LogError("Error - no access token: {0}", accessToken);
            return tokenError switch
            {
                TmsApiError.TimeDifference => TmsApiError.SystemTimeFailure,
                TmsApiError.InvalidGrant or TmsApiError.Authentication => TmsApiError.InvalidTorderelCertificate,
                _ => TmsApiError.ServerFailure
            };
        }

        try
        {
            using var request = new HttpRequestMessage(method, new Uri(GetBaseAddress(), path)) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // The client is taken per request, because SetProxy replaces it.
            using var response = await httpClientService.HttpClient.SendAsync(request).ConfigureAwait(true);
            // Returning here means readResponse never sees a failed response, so error bodies are
            // never parsed as transactions.
            if (!response.IsSuccessStatusCode)
            {
                logger.LogError("Error - {0} {1}: {2}", method, path, response.StatusCode);
                return requestError;
            }

            await readResponse(response).ConfigureAwait(true);
            return TmsApiError.None;
        }
        catch (HttpRequestException ex)
        {
            logger.LogError("Error (HttpRequestException) - {ExMessage} - {Method} {Path}", ex.Message, method, path);
            return TmsApiError.ConnectionFailure;
        }
        catch (TaskCanceledException ex)
        {
            logger.LogError("Error (TaskCanceledException) - {ExMessage} - {Method} {Path}", ex.Message, method, path);
            return TmsApiError.ConnectionFailure;
        }
        catch (JsonException ex)
        {
            logger.LogError("Error (JsonException) - {ExMessage} - {Method} {Path}", ex.Message, method, path);
            return TmsApiError.ServerFailure;
        }
    }

    /// <summary>
    /// The configured base address for the stage, as written where there is no stage file.
    /// </summary>
    private Uri GetBaseAddress()
    {
        try
        {
            return TorderelStaging.GetStageSpecificUri(options.Value.BaseAddress);
        }
        catch (FileNotFoundException)
        {
            return new Uri(options.Value.BaseAddress);
        }
    }
}
