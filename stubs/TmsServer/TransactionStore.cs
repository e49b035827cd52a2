// Stand-in for the TMS server (not the real server), transactions side: the pending transactions of
// the data file and the validation of the answers posted to them.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TmsServer;

/// <summary>
/// The transactions side of the stand-in: the pending transactions loaded from the data file, each
/// to be answered encrypted to the stand-in's own certificate (ApplicationData.PubCert) and signed
/// by the user's card certificate; the answers it has accepted.
/// </summary>
public class TransactionStore
{
    private record SignedResponse(string EncryptedResponse, string TransactionHash);

    private readonly X509Certificate2 _certificate;
    private readonly ConcurrentDictionary<string, (JsonNode Transaction, string Hash)> _pending = new();

    /// <param name="dataFile">A JSON array of transactions in the form the client reads
    /// (transactionData, applicationData).</param>
    public TransactionStore(string dataFile)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=TMS stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var pubCert = _certificate.ExportCertificatePem();
        foreach (var transaction in JsonNode.Parse(File.ReadAllText(dataFile))!.AsArray().OfType<JsonNode>())
        {
            transaction["applicationData"] = new JsonObject { ["pubCert"] = pubCert };
            var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(transaction.ToJsonString())));
            _pending[transaction["transactionData"]!["transactionId"]!.GetValue<string>()] = (transaction, hash);
        }
    }

    /// <summary>
    /// The decrypted answers by transaction id.
    /// </summary>
    public ConcurrentDictionary<string, string> Answers { get; } = new();

    public IEnumerable<object> Pending() => _pending.Values.Select(entry => new { transaction = entry.Transaction, transactionHash = entry.Hash });

    /// <summary>
    /// Accepts a client response to a pending transaction: the CMS signature must verify, be made
    /// with the certificate of the token's subject ("serial@issuer") and hold the posted response,
    /// whose hash must be the transaction's. The answer is decrypted with the stand-in's key,
    /// recorded, and the transaction is no longer pending. Returns the reason for a refusal, or null.
    /// </summary>
    public string? Validate(string id, JsonNode? clientResponse, string subject)
    {
        if (!_pending.TryGetValue(id, out var entry))
        {
            return "unknown transaction";
        }
        try
        {
            var encryptedResponse = clientResponse?["response"]?["encryptedResponse"]?.GetValue<string>();
            var transactionHash = clientResponse?["response"]?["transactionHash"]?.GetValue<string>();
            var signedCms = new SignedCms();
            signedCms.Decode(Convert.FromBase64String(clientResponse?["signature"]?.GetValue<string>() ?? string.Empty));
            signedCms.CheckSignature(true);
            var signer = signedCms.SignerInfos[0].Certificate;
            if (signer == null || $"{signer.SerialNumber}@{signer.Issuer}" != subject)
            {
                return "not signed by the user's certificate";
            }
            if (JsonSerializer.Deserialize<SignedResponse>(signedCms.ContentInfo.Content) != new SignedResponse(encryptedResponse!, transactionHash!))
            {
                return "the signature is not over the response";
            }
            if (transactionHash != entry.Hash)
            {
                return "the response is for another version of the transaction";
            }
            var envelopedCms = new EnvelopedCms();
            envelopedCms.Decode(Convert.FromBase64String(encryptedResponse!));
            envelopedCms.Decrypt(new X509Certificate2Collection(_certificate));
            Answers[id] = Encoding.UTF8.GetString(envelopedCms.ContentInfo.Content);
            _pending.TryRemove(id, out _);
            return null;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or InvalidOperationException)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// GET  api/transactions: the pending transactions, each with its hash.
    /// POST api/transactions/{id}/validate: a client response, see <see cref="Validate"/>; each
    /// recorded answer is logged.
    /// Both need an access token the stand-in issued.
    /// </summary>
    public static void MapEndpoints(WebApplication app)
    {
        app.MapGet("/api/transactions", (HttpRequest request, TokenIssuer issuer, TransactionStore store) =>
            Subject(request, issuer) == null ? Results.Unauthorized() : Results.Json(store.Pending()));

        app.MapPost("/api/transactions/{id}/validate", async (string id, HttpRequest request, TokenIssuer issuer, TransactionStore store, ILogger<TransactionStore> logger) =>
        {
            var subject = Subject(request, issuer);
            if (subject == null)
            {
                return Results.Unauthorized();
            }
            var error = store.Validate(id, await JsonNode.ParseAsync(request.Body), subject);
            if (error == null)
            {
                logger.LogInformation("Transaction {Id} answered: {Answer}", id, store.Answers[id]);
            }
            return error == null ? Results.Ok() : Results.Json(new { error }, statusCode: StatusCodes.Status400BadRequest);
        });
    }

    private static string? Subject(HttpRequest request, TokenIssuer issuer)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? issuer.SubjectOfAccessToken(header.Substring(7).Trim()) : null;
    }
}
