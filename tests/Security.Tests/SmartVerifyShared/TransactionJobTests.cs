/*
 * Runs one end-to-end pass of the transaction flow against an in-process TMS server. The test
 * trusts a software card's certificate in the server configuration and fetches an access token
 * with it. It then lists the transactions, answers one with a correctly signed response and
 * another with a response signed by an untrusted card, and lists them again. The event handlers
 * record whether the Transactions dictionary already reflects each change when its event fires.
 * BuildClientResponseAsync assembles each answer from the adapter's encrypt and sign calls and the
 * stored transaction hash.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services;
using Torderel.Security.SmartVerify.Shared.Services.AppSettingsServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.AuthenticationTokenServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using TmsServer;

namespace Security.Tests.SmartVerifyShared;

/// <summary>
/// The transaction job against the TMS stand-in on a free loopback port: token, list, answer, list.
/// </summary>
[Collection("StageFile")]
public class TransactionJobTests
{
    [Fact]
    public async Task Transactions_AreListed_Answered_AndRemoved_AWrongSignatureIsRefused()
    {
        var card = new SoftwareCard();
        // The server reads trusted client certificates from files, so the card's public
        // certificate is written out as PEM before the server starts.
        var pemFile = Path.GetTempFileName();
        File.WriteAllText(pemFile, card.Certificate.ExportCertificatePem());
        // Port 0 lets the operating system choose a free port, and the actual URL is read back
        // from server.Urls after StartAsync. The trailing slash keeps relative request paths under
        // that address.
        await using var server = TmsServerApp.Create(new[] { "--Urls=http://127.0.0.1:0", "--TmsServer:TrustedClientCertificates:0=" + pemFile });
        await server.StartAsync();
        var address = server.Urls.Single() + "/";

        using var httpClientService = new HttpClientService(NullLogger<HttpClientService>.Instance);
        using var tokenService = new AuthenticationTokenService(NullLogger<AuthenticationTokenService>.Instance, httpClientService,
            new AppSettingsService(NullLogger<AppSettingsService>.Instance, Options.Create(new LoggingOptions())),
            Options.Create(new AuthenticationTokenServiceOptions { Authority = address }));
        tokenService.SetCertificate(card.Certificate);
        var accessToken = await tokenService.GetAccessTokenAsync();
        // The assertion treats an empty string, or a string equal to a TmsApiError name, as a
        // failed token request and shows the returned value.
        Assert.False(accessToken.Length == 0 || Enum.IsDefined(typeof(TmsApiError), accessToken), accessToken);

        var tmsRestApiService = new TmsRestApiService(NullLogger<TmsRestApiService>.Instance,
            Options.Create(new TmsRestApiServiceOptions { BaseAddress = address }), tokenService, httpClientService);
        var added = new List<string>();
        var removed = new List<string>();
        // Appending ContainsKey shows whether the dictionary was already updated when the event
        // fired: the test expects True for adds and False for removals.
        tmsRestApiService.TransactionAdded += (_, transaction) => added.Add(transaction.Id + ":" + tmsRestApiService.Transactions.ContainsKey(transaction.Id));
        tmsRestApiService.TransactionRemoved += (_, id) => removed.Add(id + ":" + tmsRestApiService.Transactions.ContainsKey(id));
        Assert.Equal(TmsApiError.None, await tmsRestApiService.UpdateTransactionsAsync());
        // Sorted so that the assertion does not depend on the order in which the three events
        // arrive.
        Assert.Equal(new[] { "c-1001:True", "e-2001:True", "k-3001:True" }, added.Order());

        // The answer as TransactionsService.PostResponseAsync builds it, through the adapter.
        ISmartCardServiceAdapter adapter = new SmartCardServiceAdapter(NullLogger<SmartCardServiceAdapter>.Instance, card, new CountingTimeout());
        var clientResponse = await BuildClientResponseAsync(adapter, tmsRestApiService, "c-1001");
        Assert.Equal(TmsApiError.None, await tmsRestApiService.PostValidateTransactionAsync("c-1001", clientResponse));
        // The server's store holds "true" for c-1001, the plaintext that the encrypted answer
        // carried.
        Assert.Equal("true", server.Services.GetRequiredService<TransactionStore>().Answers["c-1001"]);

        // The second card's certificate is not in the trusted PEM file, so the server is expected
        // to reject its signature.
        ISmartCardServiceAdapter otherAdapter = new SmartCardServiceAdapter(NullLogger<SmartCardServiceAdapter>.Instance, new SoftwareCard("CN=Other"), new CountingTimeout());
        var wronglySigned = await BuildClientResponseAsync(otherAdapter, tmsRestApiService, "k-3001");
        Assert.Equal(TmsApiError.ServerFailure, await tmsRestApiService.PostValidateTransactionAsync("k-3001", wronglySigned));

        Assert.Equal(TmsApiError.None, await tmsRestApiService.UpdateTransactionsAsync());
        // Only the accepted c-1001 is removed. k-3001, whose answer was refused, stays listed, and
        // no transaction is added a second time.
        Assert.Equal(new[] { "c-1001:False" }, removed);
        Assert.Equal(3, added.Count);
        File.Delete(pemFile);
    }

    private static async Task<ClientResponse> BuildClientResponseAsync(ISmartCardServiceAdapter adapter, TmsRestApiService tmsRestApiService, string id)
    {
        // The hash stored with the listed transaction goes into the response unchanged.
        var (transaction, transactionHash) = tmsRestApiService.Transactions[id];
        var response = new Response
        {
            EncryptedResponse = await adapter.EncryptAsync("true".ToSecureString(), transaction.ApplicationData.PubCert),
            TransactionHash = transactionHash
        };
        // The signature covers the whole response, including both the encrypted answer and the
        // hash.
        return new ClientResponse { Response = response, Signature = await adapter.SignAsync(response) };
    }
}
