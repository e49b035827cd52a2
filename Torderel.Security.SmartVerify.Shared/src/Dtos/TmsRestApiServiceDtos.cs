namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;

/// <summary>
/// The "TmsRestApiServiceOptions" section of the app settings: the TMS server's address and its
/// paths.
/// </summary>
public class TmsRestApiServiceOptions
{
    /// <summary>
    /// The TMS REST API's base address, mapped to the stage by TorderelStaging.
    /// </summary>
    public string BaseAddress { get; set; } = string.Empty;

    /// <summary>
    /// GET: the pending transactions of the user of the access token.
    /// </summary>
    public string TransactionsPath { get; set; } = "api/transactions";

    /// <summary>
    /// POST of a <see cref="ClientResponse"/>; {0} is the transaction id.
    /// </summary>
    public string ValidateTransactionPath { get; set; } = "api/transactions/{0}/validate";
}

/// <summary>
/// A pending transaction as the TMS server lists it, with the hash its answer must carry.
/// </summary>
public class PendingTransaction
{
    public Transaction Transaction { get; set; } = new();

    public string TransactionHash { get; set; } = string.Empty;
}

public class Transaction
{
    public TransactionData TransactionData { get; set; } = new();

    public ApplicationData ApplicationData { get; set; } = new();
}

public class ApplicationData
{
    /// <summary>
    /// The certificate (PEM) the answer is encrypted to.
    /// </summary>
    public string PubCert { get; set; } = string.Empty;
}

public class TransactionData
{
    public string TransactionId { get; set; } = string.Empty;

    /// <summary>
    /// "confirmation", "ebics" or "konto"; the matching data below is set.
    /// </summary>
    public string TransactionType { get; set; } = string.Empty;

    public DateTimeOffset Timeout { get; set; }

    public ConfirmationData? ConfirmationData { get; set; }

    public EbicsData? EbicsData { get; set; }

    public KontoData? KontoData { get; set; }
}

public class ConfirmationData
{
    public DisplayData DisplayData { get; set; } = new();
}

public class KontoData
{
    public DisplayData DisplayData { get; set; } = new();
}

public class EbicsData
{
    public DisplayData DisplayData { get; set; } = new();

    public string EbicsKeyId { get; set; } = string.Empty;

    public string EbicsKeyName { get; set; } = string.Empty;

    public bool EnforcePasswordInput { get; set; }
}

public class DisplayData
{
    public string TransactionTitle { get; set; } = string.Empty;

    public string TransactionDescription { get; set; } = string.Empty;

    public string TransactionConfirmBtnTitle { get; set; } = string.Empty;

    public string TransactionDeclineBtnTitle { get; set; } = string.Empty;

    public string TransactionConfirmMessage { get; set; } = string.Empty;

    public string TransactionDeclineMessage { get; set; } = string.Empty;

    public string TransactionTimeoutMessage { get; set; } = string.Empty;

    public List<TransactionInformation> TransactionInformation { get; set; } = new();
}

/// <summary>
/// One line of a transaction. Pos orders the transaction's page, OverviewPos its overview row;
/// a line without one is not shown there.
/// </summary>
public class TransactionInformation
{
    public string Title { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public int? Pos { get; set; }

    public int? OverviewPos { get; set; }
}

/// <summary>
/// The answer to a transaction: encrypted to ApplicationData.PubCert (CMS, Base64) and tied to
/// the transaction by its hash. Signed as its System.Text.Json form, so names and order count.
/// </summary>
public class Response
{
    public string EncryptedResponse { get; set; } = string.Empty;

    public string TransactionHash { get; set; } = string.Empty;
}

/// <summary>
/// The answer as posted: the response and the card's CMS signature over it (Base64).
/// </summary>
public class ClientResponse
{
    public Response Response { get; set; } = new();

    public string Signature { get; set; } = string.Empty;
}
