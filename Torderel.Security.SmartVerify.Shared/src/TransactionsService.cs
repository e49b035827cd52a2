/*
 * Keeps a dictionary of display entities in step with the transactions held by the TMS REST API
 * service, and passes additions, removals and expiry on to its own subscribers. The constructor
 * subscribes to the service's TransactionAdded and TransactionRemoved events and builds entities
 * for the transactions already present. It then starts a 15-second DispatcherTimer that reports
 * entities whose ValidTo has passed. Responding to a transaction looks up its data and hash in the
 * service, encrypts the answer with the transaction's certificate through the smart card adapter,
 * signs it, and posts it back. Dispose stops the timer and detaches the three handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Microsoft.Extensions.Logging;
using ConfirmationTransactionEntity = Torderel.Security.SmartVerify.Shared.Contract.Entities.ConfirmationTransactionEntity;
using EbicsTransactionEntity = Torderel.Security.SmartVerify.Shared.Contract.Entities.EbicsTransactionEntity;
using KontoTransactionEntity = Torderel.Security.SmartVerify.Shared.Contract.Entities.KontoTransactionEntity;
using TransactionEntity = Torderel.Security.SmartVerify.Shared.Contract.Entities.TransactionEntity;

namespace Torderel.Security.SmartVerify.Shared.Services
{
	public class TransactionsService : ITransactionsService, IDisposable
	{
		/// <summary>
		/// A DispatcherTimer raises Tick on the Dispatcher of the thread that created it, which
		/// here is the thread that runs the constructor.
		/// </summary>
		private readonly DispatcherTimer expiredTimer;
		private readonly ILogger<TransactionsService> logger;
		private readonly ISmartCardServiceAdapter smartCardServiceAdapter;
		private readonly ITmsRestApiService tmsRestApiService;
		/// <summary>
		/// Lets Dispose(bool) detach handlers only once, however many times Dispose is called.
		/// </summary>
		private bool isDisposed;

		public TransactionsService(
			ILogger<TransactionsService> logger,
			ITmsRestApiService tmsRestApiService,
			ISmartCardServiceAdapter smartCardServiceAdapter)
		{
			this.tmsRestApiService = tmsRestApiService;
			this.smartCardServiceAdapter = smartCardServiceAdapter;
			this.logger = logger;
			this.logger.LogInformation("Constructor");

			// After the initial snapshot, these two handlers are the only code that adds entries
			// to or removes entries from TransactionEntities.
			tmsRestApiService.TransactionAdded += OnTmsRestApiServiceTransactionAdded;
			tmsRestApiService.TransactionRemoved += OnTmsRestApiServiceTransactionRemoved;

			// An existing transaction of an unknown type throws NotImplementedException here, so
			// construction fails.
			InitializeTransactionEntities();

			// Setting IsEnabled to true starts the timer at once, so the first check runs about 15
			// seconds after construction.
			expiredTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(15),
				IsEnabled = true
			};

			expiredTimer.Tick += OnExpiredTimerTick;
		}

		/// <summary>
		/// Keyed by the same ids as tmsRestApiService.Transactions. The dictionary is assigned in
		/// InitializeTransactionEntities and then changed only by the event handlers.
		/// </summary>
		public IDictionary<string, TransactionEntity> TransactionEntities { get; private set; }

		public void Dispose()
		{
			logger.LogInformation(nameof(Dispose));
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Add a Transaction
		/// </summary>
		public event EventHandler<string>? TransactionEntityAdded;

		/// <summary>
		/// Remove a Transaction
		/// </summary>
		public event EventHandler<string>? TransactionEntityRemoved;

		/// <summary>
		/// Transaction is expired
		/// </summary>
		public event EventHandler<string>? TransactionEntityExpired;

		/// <summary>
		/// Send the response of the transaction
		/// </summary>
		public event EventHandler<string>? TransactionEntityPosted;

		/// <summary>
		/// Respond the transaction
		/// </summary>
		public async Task<TmsApiError> RespondTransactionAsync(
			string transactionId,
			SecureString responseOrPassword)
		{
			logger.LogInformation(nameof(RespondTransactionAsync));

			(Transaction transaction, string transactionHash) =
				tmsRestApiService.Transactions[transactionId];

			// ConfigureAwait(true) resumes on the captured context, so code after the await runs
			// on the caller's thread, such as the UI thread.
			var result =
				await PostResponseAsync(transaction, transactionHash, responseOrPassword)
					.ConfigureAwait(true);

			logger.LogInformation("End: {0}", nameof(RespondTransactionAsync));
			return result;
		}

		/// <summary>
		/// Update the List of all Transactions
		/// </summary>
		public async Task<TmsApiError> UpdateTransactionsAsync()
		{
			logger.LogInformation(nameof(UpdateTransactionsAsync));

			var result = TmsApiError.None;
			// When the smart card is not authenticated, no request is sent and None is returned,
			// which looks the same to the caller as a successful refresh.
			if (smartCardServiceAdapter.IsAuthenticated)
			{
				result =
					await tmsRestApiService.UpdateTransactionsAsync().ConfigureAwait(true);
			}

			logger.LogInformation("End: {0}", nameof(UpdateTransactionsAsync));
			return result;
		}

		/// <summary>
		/// Stops the timer and detaches its Tick handler and the handlers on tmsRestApiService.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// A call with disposing false does nothing.
			if (disposing && !isDisposed)
			{
				expiredTimer.Stop();
				expiredTimer.Tick -= OnExpiredTimerTick;
				tmsRestApiService.TransactionAdded -= OnTmsRestApiServiceTransactionAdded;
				tmsRestApiService.TransactionRemoved -= OnTmsRestApiServiceTransactionRemoved;
				isDisposed = true;
			}
		}

		private void OnExpiredTimerTick(object? sender, EventArgs e)
		{
			logger.LogInformation(nameof(OnExpiredTimerTick));

			var utcNow = DateTime.UtcNow;
			// Expired entities are not removed here, so an entity whose ValidTo is 10:00:00 UTC
			// raises TransactionEntityExpired again on every tick, for example at 10:00:05 and
			// 10:00:20, until the service removes it.
			foreach (var (id, transactionEntity) in TransactionEntities)
			{
				if (transactionEntity.ValidTo < utcNow)
				{
					TransactionEntityExpired?.Invoke(this, id);
				}
			}
		}

		/// <summary>
		/// The steps run in order: raise Posted, encrypt with the transaction's certificate, sign
		/// the request holding the ciphertext and hash, then post. If encryption or signing returns
		/// null or whitespace, the post is skipped and TmsApiError.NotSuccessful is returned.
		/// </summary>
		private async Task<TmsApiError> PostResponseAsync(
			Transaction transaction,
			string transactionHash,
			SecureString responseOrPassword)
		{
			var apiError = TmsApiError.None;

			string transactionId = transaction.TransactionData.TransactionId;

			// Posted is raised before encryption, so subscribers receive it even when encryption
			// or signing fails afterwards.
			TransactionEntityPosted?.Invoke(this, transactionId);

			string pubCertb64 = transaction.ApplicationData.PubCert;

			string? encryptedResponse = await smartCardServiceAdapter
				.EncryptAsync(responseOrPassword, pubCertb64)
				.ConfigureAwait(true);

			if (!string.IsNullOrWhiteSpace(encryptedResponse))
			{
				// The signature covers this Response object, which binds the ciphertext to the
				// transaction's hash.
				var response = new Response
				{
					EncryptedResponse = encryptedResponse,
					TransactionHash = transactionHash
				};

				string? signature = await smartCardServiceAdapter
					.SignAsync(response)
					.ConfigureAwait(true);
				if (!string.IsNullOrWhiteSpace(signature))
				{
					var clientResponse = new ClientResponse
					{
						Response = response,
						Signature = signature
					};

					// Whatever error the post reports is returned as it is.
					apiError =
						await tmsRestApiService
							.PostValidateTransactionAsync(transactionId, clientResponse)
							.ConfigureAwait(true);
				}
				else
				{
					apiError = TmsApiError.NotSuccessful;
					logger.LogError("Error - Sign the encrypted response was not successful.");
				}
			}
			else
			{
				apiError = TmsApiError.NotSuccessful;
				logger.LogError("Error - Encrypt the response was not successful.");
			}

			return apiError;
		}

		private void OnTmsRestApiServiceTransactionRemoved(
			object? sender,
			string id)
		{
			// Dictionary.Remove returns false for an unknown id instead of throwing, and the
			// Removed event is raised in either case.
			TransactionEntities.Remove(id);

			TransactionEntityRemoved?.Invoke(this, id);
		}

		private void OnTmsRestApiServiceTransactionAdded(
			object? sender,
			(string Id, Transaction Transaction) transactionTuple)
		{
			// The entity is built from the service's Transactions lookup rather than from the
			// tuple's Transaction, so the service must already hold the id when it raises the
			// event.
			var transactionEntity = CreateTransactionEntity(transactionTuple.Id);
			// Dictionary.Add throws ArgumentException if the id is already present.
			TransactionEntities.Add(transactionTuple.Id, transactionEntity);

			TransactionEntityAdded?.Invoke(this, transactionTuple.Id);
		}

		private TransactionEntity CreateTransactionEntity(string addedId)
		{
			var (addedTransaction, _) = tmsRestApiService.Transactions[addedId];
			TransactionEntity transactionEntity;
			// The match is an exact, case-sensitive comparison, so for example "Konto" falls to
			// the default branch.
			switch (addedTransaction.TransactionData.TransactionType)
			{
				case "confirmation":
					transactionEntity =
						CreateConfirmationTransactionEntity(addedId, addedTransaction.TransactionData);
					break;
				case "ebics":
					transactionEntity = CreateEbicsTransactionEntity(addedId, addedTransaction.TransactionData);
					break;
				case "konto":
					transactionEntity = CreateKontoTransactionEntity(addedId, addedTransaction.TransactionData);
					break;
				default:
					// The exception is logged and then rethrown. When called from the Added
					// handler, it reaches the code that raised the service's event.
					var notImplementedException = new NotImplementedException("Unknown Transaction Type");
					logger.LogError("Error (Exception) - {ExceptionMessage}", notImplementedException.Message);
					throw notImplementedException;
			}

			return transactionEntity;
		}

		private static ConfirmationTransactionEntity CreateConfirmationTransactionEntity(
			string addedId,
			TransactionData transactionData)
		{
			var displayData = transactionData.ConfirmationData.DisplayData;
			// The two lazy queries below both read this copied list when the entity enumerates
			// them.
			var displayDataTransactionInformation = new List<TransactionInformation>(displayData.TransactionInformation);

			var baseInformationEntries = GetTransactionValueEntities(displayDataTransactionInformation);
			// Only the first three entries with an overview position are kept. For example,
			// OverviewPos values 2, null, 1, 5 and 3 give the entries at 1, 2 and 3, while 5 is
			// dropped and null is excluded.
			var overviewInformationEntries = GetTransactionOverviewValueEntries(displayDataTransactionInformation).Take(3);
			
			return new ConfirmationTransactionEntity(
				addedId,
				transactionData.Timeout.UtcDateTime,
				displayData.TransactionTitle,
				displayData.TransactionDescription,
				displayData.TransactionConfirmBtnTitle,
				displayData.TransactionDeclineBtnTitle,
				displayData.TransactionConfirmMessage,
				displayData.TransactionDeclineMessage,
				displayData.TransactionTimeoutMessage,
				overviewInformationEntries,
				baseInformationEntries);
		}

		private static EbicsTransactionEntity CreateEbicsTransactionEntity(
			string addedId,
			TransactionData transactionData)
		{
			var displayData = transactionData.EbicsData.DisplayData;
			var displayDataTransactionInformation = new List<TransactionInformation>(displayData.TransactionInformation);

			var baseInformationEntries = GetTransactionValueEntities(displayDataTransactionInformation);
			var overviewInformationEntries = GetTransactionOverviewValueEntries(displayDataTransactionInformation).Take(3);
			
			// The flag is passed through unchanged. This type receives its timeout after the key
			// name, not as the second argument.
			bool enforcePasswordInput = transactionData.EbicsData.EnforcePasswordInput;

			return new EbicsTransactionEntity(
				addedId,
				transactionData.EbicsData.EbicsKeyId,
				displayData.TransactionTitle,
				displayData.TransactionDescription,
				displayData.TransactionConfirmBtnTitle,
				displayData.TransactionDeclineBtnTitle,
				displayData.TransactionConfirmMessage,
				displayData.TransactionDeclineMessage,
				displayData.TransactionTimeoutMessage,
				transactionData.EbicsData.EbicsKeyName,
				enforcePasswordInput,
				transactionData.Timeout.UtcDateTime,
				overviewInformationEntries,
				baseInformationEntries);
		}

		private static KontoTransactionEntity CreateKontoTransactionEntity(
			string addedId,
			TransactionData transactionData)
		{
			var displayData = transactionData.KontoData.DisplayData;
			var displayDataTransactionInformation = new List<TransactionInformation>(displayData.TransactionInformation);

			var baseInformationEntries = GetTransactionValueEntities(displayDataTransactionInformation);
			var overviewInformationEntries = GetTransactionOverviewValueEntries(displayDataTransactionInformation).Take(3);
			
			return new KontoTransactionEntity(
				addedId,
				transactionData.Timeout.UtcDateTime,
				displayData.TransactionTitle,
				displayData.TransactionDescription,
				displayData.TransactionConfirmBtnTitle,
				displayData.TransactionDeclineBtnTitle,
				displayData.TransactionConfirmMessage,
				displayData.TransactionDeclineMessage,
				displayData.TransactionTimeoutMessage,
				overviewInformationEntries,
				baseInformationEntries);
		}

		private static IEnumerable<TransactionValueEntity> GetTransactionOverviewValueEntries(
			IEnumerable<TransactionInformation> displayDataTransactionInformation)
		{
			// OrderBy runs before Where. Null positions sort first and are then filtered out, and
			// equal positions keep their input order because OrderBy is stable. Titles are
			// upper-cased with the current UI culture, so the result depends on the user's
			// language settings.
			return displayDataTransactionInformation
				.OrderBy(static x => x.OverviewPos)
				.Where(static transactionInformation => transactionInformation.OverviewPos.HasValue)
				.Select(static transactionInformation => new TransactionValueEntity(
					transactionInformation.Title.ToUpper(CultureInfo.CurrentUICulture),
					transactionInformation.Text));
		}

		private static IEnumerable<TransactionValueEntity> GetTransactionValueEntities(
			IEnumerable<TransactionInformation> displayDataTransactionInformation)
		{
			// Works the same way as the overview query but keys on Pos and has no count limit.
			// Entries without a Pos are left out of the detail list.
			return displayDataTransactionInformation
				.OrderBy(static x => x.Pos)
				.Where(static transactionInformation => transactionInformation.Pos.HasValue)
				.Select(static transactionInformation => new TransactionValueEntity(
					transactionInformation.Title.ToUpper(CultureInfo.CurrentUICulture),
					transactionInformation.Text));
		}

		private void InitializeTransactionEntities()
		{
			TransactionEntities = new Dictionary<string, TransactionEntity>();
			// Each existing transaction goes through the same type dispatch as a newly added one.
			foreach (string id in tmsRestApiService.Transactions.Keys)
			{
				var transactionEntity = CreateTransactionEntity(id);
				TransactionEntities.Add(id, transactionEntity);
			}

			// The doubled braces leave a literal {0} placeholder, which the logger fills with the
			// count.
			logger.LogInformation($"Count of {nameof(TransactionEntities)} = {{0}}.", TransactionEntities.Count);
		}
	}
}
