/*
 * View model for one pending transaction, which the user releases or rejects. NavigatedTo receives
 * the transaction id, and InitProperties reads that entity from the transactions service, copies
 * its texts and picks the step and the release command by entity type. Confirmation and Konto
 * releases answer with "true", and a reject answers with "false". An Ebics release answers with
 * either a typed password or a stored encrypted one that is decrypted at send time. The step turns
 * to Expired when ValidTo has passed or when the service reports expiry for this id, and Dispose
 * removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.CalvaNor.Foundation.Extensions;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    public class PaymentOrderViewModel : BindableBase, IPaymentOrderViewModel
    {
        private readonly IViewModelNavigator viewModelNavigator;
        private readonly ITransactionsService transactionsService;
        private readonly IEbicsPasswordService ebicsPasswordService;
        private readonly IUserSettingsService userSettingsService;
        private readonly ICommandFactory commandFactory;
        private readonly ILogger<PaymentOrderViewModel> logger;

        /// <summary>
        /// Current screen state that the view switches on.
        /// </summary>
        private PaymentOrderStep step;
        private string transactionId;
        /// <summary>
        /// Owned by this view model, since BindableBase disposes the replaced instance on each
        /// change.
        /// </summary>
        private SecureString ebicsPassword;
        private string ebicsName;
        private string ebicsId;
        private string title;
        private string description;
        private string paymentReleasedText;
        private string paymentRejectedText;
        private string paymentExpiredText;
        private string releasePaymentButtonText;
        private string rejectPaymentButtonText;
        /// <summary>
        /// Stored encrypted password for the current Ebics id. When it is non-empty and
        /// isPasswordChanged is false, a release decrypts it instead of sending EbicsPassword.
        /// </summary>
        private string encryptedPassword;
        /// <summary>
        /// Any assignment through the EbicsPassword setter sets this flag, and resets and loads
        /// clear it afterwards, so it stays true only for a password the user entered.
        /// </summary>
        private bool isPasswordChanged;
        private bool isSavePasswordChecked;
        private bool isDisposed;
        private bool isTransActionTypeKonto;

        #region Constructors and deconstructors

        /// <summary>
        /// Used by the locator in design mode. Services, commands and logger stay null, so only the
        /// display properties work.
        /// </summary>
        public PaymentOrderViewModel()
        {
            InitDummyData();
        }

        public PaymentOrderViewModel(
            ILogger<PaymentOrderViewModel> logger,
            IViewModelNavigator viewModelNavigator,
            ITransactionsService transactionsService,
            IEbicsPasswordService ebicsPasswordService,
            IUserSettingsService userSettingsService,
            ICommandFactory commandFactory)
        {
            this.viewModelNavigator = viewModelNavigator;
            this.transactionsService = transactionsService;
            this.ebicsPasswordService = ebicsPasswordService;
            this.userSettingsService = userSettingsService;
            this.commandFactory = commandFactory;
            this.logger = logger;

            logger.LogInformation("Constructor");

            // Removed again in Dispose(bool). Without that, the service keeps a reference to this
            // instance.
            this.transactionsService.TransactionEntityExpired += OnTransactionsServiceTransactionEntityExpired;
        }

        #endregion

        /// <summary>
        /// parameter[0] must be the transaction id as a string and must be a key of
        /// TransactionEntities. Otherwise the cast or the lookup in InitProperties fails.
        /// </summary>
        public void NavigatedTo(params object[] parameter)
        {
            transactionId = (string)parameter[0];

            InitProperties();
        }

        #region Properties

        public PaymentOrderStep OrderStep
        {
            get => step;
            set => SetProperty(ref step, value);
        }

        /// <summary>
        /// These are settable because InitProperties builds new commands on each navigation.
        /// </summary>
        public IAsyncCommand ReleasePaymentCommand { get; set; }

        public IAsyncCommand RejectPaymentCommand { get; set; }

        public IAsyncCommand OpenOverviewCommand { get; set; }

        public IEnumerable<TransactionValueEntity> TransactionValues { get; set; }

        public SecureString EbicsPassword
        {
            get => ebicsPassword;
            set
            {
                // The flag is set even when SetProperty finds equal contents and changes nothing.
                isPasswordChanged = true;
                SetProperty(ref ebicsPassword, value);
                // Runs after every assignment, because an empty password disables both commands
                // for Ebics transactions.
                UpdateCommandsIsActiveState();
            }
        }

        public string EbicsName
        {
            get => ebicsName;
            set => SetProperty(ref ebicsName, value);
        }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }

        public string ReleasePaymentButtonText
        {
            get => releasePaymentButtonText;
            set => SetProperty(ref releasePaymentButtonText, value);
        }

        public string RejectPaymentButtonText
        {
            get => rejectPaymentButtonText;
            set => SetProperty(ref rejectPaymentButtonText, value);
        }

        public string PaymentReleasedText
        {
            get => paymentReleasedText;
            set => SetProperty(ref paymentReleasedText, value);
        }

        public string PaymentRejectedText
        {
            get => paymentRejectedText;
            set => SetProperty(ref paymentRejectedText, value);
        }

        public string PaymentExpiredText
        {
            get => paymentExpiredText;
            set => SetProperty(ref paymentExpiredText, value);
        }

        public bool IsSavePasswordChecked
        {
            get => isSavePasswordChecked;
            set => SetProperty(ref isSavePasswordChecked, value);
        }

        public bool IsTransActionTypeKonto
        {
            get => isTransActionTypeKonto;
            set => SetProperty(ref isTransActionTypeKonto, value);
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            logger.LogInformation(nameof(Dispose));

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// isDisposed makes a repeated Dispose unsubscribe only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !isDisposed)
            {
                transactionsService.TransactionEntityExpired -= OnTransactionsServiceTransactionEntityExpired;

                isDisposed = true;
            }
        }

        #endregion

        #region Methods

        private void InitProperties()
        {
            // Clears the state left by the previous transaction. Only the Konto case sets the flag
            // back to true.
            OrderStep = PaymentOrderStep.Undefined;
            IsTransActionTypeKonto = false;

            var transactionEntity = transactionsService.TransactionEntities[transactionId];

            // These commands must exist before the switch, because ResetEbicsPassword and
            // TryLoadEbicsPasswordAsync call UpdateCommandsIsActiveState, which sets IsActive on
            // both of them.
            RejectPaymentCommand = commandFactory.CreateAsyncCommand(ExecuteRejectAsync);
            OpenOverviewCommand = commandFactory.CreateAsyncCommand(ExecuteOpenOverviewAsync);

            TransactionValues = transactionEntity.ValueEntities;
            Title = transactionEntity.Title;
            Description = transactionEntity.Description;
            PaymentReleasedText = transactionEntity.ConfirmText;
            ReleasePaymentButtonText = transactionEntity.ConfirmButtonText;
            PaymentRejectedText = transactionEntity.DeclineText;
            RejectPaymentButtonText = transactionEntity.DeclineButtonText;
            PaymentExpiredText = transactionEntity.TimeoutText;

            switch (transactionEntity)
            {
                case ConfirmationTransactionEntity _:
                    OrderStep = PaymentOrderStep.Confirmation;
                    // ReleasePaymentCommand is assigned in each case before ResetEbicsPassword,
                    // for the same reason.
                    ReleasePaymentCommand = commandFactory.CreateAsyncCommand(ExecuteConfirmationReleaseAsync);
                    EbicsName = string.Empty;
                    // An empty ebicsId keeps both commands active in UpdateCommandsIsActiveState.
                    ebicsId = string.Empty;
                    ResetEbicsPassword();
                    break;

                case EbicsTransactionEntity ebicsTransactionEntity:
                    OrderStep = PaymentOrderStep.Ebics;
                    ReleasePaymentCommand = commandFactory.CreateAsyncCommand(ExecuteEbicsReleaseAsync);
                    EbicsName = ebicsTransactionEntity.EbicsName;
                    ebicsId = ebicsTransactionEntity.EbicsId;
                    // The task is not awaited. Its synchronous part resets the password at once,
                    // which leaves both commands inactive because ebicsId is set and the password
                    // is empty. A stored password arrives later and enables them.
                    _ = TryLoadEbicsPasswordAsync(ebicsTransactionEntity);
                    break;

                case KontoTransactionEntity _:
                    IsTransActionTypeKonto = true;
                    OrderStep = PaymentOrderStep.Konto;
                    ReleasePaymentCommand = commandFactory.CreateAsyncCommand(ExecuteConfirmationReleaseAsync);
                    EbicsName = string.Empty;
                    ebicsId = string.Empty;
                    ResetEbicsPassword();
                    break;

                // Any entity type other than these three is rejected by throwing.
                default:
                    const string errorText = "Unknown TransactionEntity type, implementation missing";
                    logger.LogError("Error - {ErrorText}", errorText);
                    throw new ArgumentOutOfRangeException(errorText);
            }

            // check for expired transaction
            if (transactionEntity.ValidTo < DateTime.Now.ToUniversalTime())
            {
                // Overrides the step chosen by type, but the commands and texts set above stay in
                // place. Example: ValidTo 10:00 UTC with the UTC time now 10:05 gives Expired.
                OrderStep = PaymentOrderStep.Expired;
            }
        }

        private void ResetEbicsPassword()
        {
            // The password is replaced when it is null or non-empty. An existing empty instance is
            // kept, so the setter does not run in that case.
            if (EbicsPassword == null || EbicsPassword.Length > 0)
            {
                var oldPassword = EbicsPassword;
                EbicsPassword = new SecureString();
                oldPassword?.Dispose();
            }

            // The commands were just rebuilt active; a kept empty password skips the setter, so
            // their state is set here.
            UpdateCommandsIsActiveState();

            // The setter above marked the password as changed, so the flag is cleared last.
            encryptedPassword = string.Empty;
            isPasswordChanged = false;
        }

        /// <summary>
        /// Skips loading when the entity enforces entry, so the user must type the password.
        /// Otherwise the stored encrypted password for this Ebics id is fetched.
        /// </summary>
        private async Task TryLoadEbicsPasswordAsync(EbicsTransactionEntity ebicsTransactionEntity)
        {
            ResetEbicsPassword();

            if (ebicsTransactionEntity.EnforcePassword == false)
            {
                // ConfigureAwait(true) resumes on the captured context, so the property setters
                // below raise their change events there.
                encryptedPassword = await ebicsPasswordService.GetEncryptedPasswordAsync(ebicsTransactionEntity.EbicsId).ConfigureAwait(true);
                if (string.IsNullOrEmpty(encryptedPassword) == false)
                {
                    // Fixed placeholder text, never the real password. It only fills the box so
                    // the commands become active, and the release step sends the decrypted stored
                    // value instead.
                    EbicsPassword = "DUMMY123".ToSecureString();
                    IsSavePasswordChecked = true;
                }
                // Cleared after the placeholder has been assigned. If the user then types, the
                // setter sets the flag again and the typed password is sent.
                isPasswordChanged = false;
            }
        }

        private void UpdateCommandsIsActiveState()
        {
            // Commands are blocked only for Ebics transactions (ebicsId set) without a password.
            // Example: ebicsId "12345678" with an empty password gives inactive commands, while
            // ebicsId "" gives active commands whatever the password is.
            if (!string.IsNullOrEmpty(ebicsId) && (EbicsPassword == null || EbicsPassword.Length == 0))
            {
                ReleasePaymentCommand.IsActive = false;
                RejectPaymentCommand.IsActive = false;
            }
            else
            {
                ReleasePaymentCommand.IsActive = true;
                RejectPaymentCommand.IsActive = true;
            }
        }

        #region Command handlers

        private async Task ExecuteConfirmationReleaseAsync()
        {
            logger.LogInformation(nameof(ExecuteConfirmationReleaseAsync));

            // The step changes before the response is sent, so the view shows the result while the
            // service calls are still running.
            OrderStep = PaymentOrderStep.Released;
            await transactionsService.RespondTransactionAsync(transactionId, "true".ToSecureString()).ConfigureAwait(true);
            await transactionsService.UpdateTransactionsAsync().ConfigureAwait(true);
        }

        private async Task ExecuteEbicsReleaseAsync()
        {
            logger.LogInformation(nameof(ExecuteEbicsReleaseAsync));

            OrderStep = PaymentOrderStep.Released;

            // Example: a stored password was loaded and not edited, so isPasswordChanged is false,
            // encryptedPassword is set, and the decrypted value is sent. If the user typed a new
            // one, the else branch sends EbicsPassword and may save it.
            if (isPasswordChanged == false && string.IsNullOrEmpty(encryptedPassword) == false)
            {
                var password = await ebicsPasswordService.DecryptPasswordAsync(encryptedPassword).ConfigureAwait(true);
                await transactionsService.RespondTransactionAsync(transactionId, password).ConfigureAwait(true);
                await transactionsService.UpdateTransactionsAsync().ConfigureAwait(true);
            }
            else
            {
                await transactionsService.RespondTransactionAsync(transactionId, EbicsPassword).ConfigureAwait(true);
                await transactionsService.UpdateTransactionsAsync().ConfigureAwait(true);
                // Saving runs only after the response and the refresh have finished.
                await SavePasswordAsync().ConfigureAwait(true);
            }
        }

        private async Task ExecuteRejectAsync()
        {
            logger.LogInformation(nameof(ExecuteRejectAsync));

            OrderStep = PaymentOrderStep.Rejected;
            await transactionsService.RespondTransactionAsync(transactionId, "false".ToSecureString()).ConfigureAwait(true);
            await transactionsService.UpdateTransactionsAsync().ConfigureAwait(true);
            // A typed password is saved on reject as well, if the save box is checked.
            await SavePasswordAsync().ConfigureAwait(true);
        }

        private Task ExecuteOpenOverviewAsync()
        {
            logger.LogInformation(nameof(ExecuteOpenOverviewAsync));

            // Clearing the id stops later expiry events for this transaction from changing the
            // step.
            transactionId = string.Empty;
            viewModelNavigator.NavigateTo<IOverviewViewModel>(false, false);

            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// The save runs only when the box is checked and the user typed the password. A loaded
        /// password shows only a placeholder, so it is never saved from here.
        /// </summary>
        private async Task SavePasswordAsync()
        {
            // Only a password the user typed is saved; a loaded one shows only a placeholder.
            if (IsSavePasswordChecked && isPasswordChanged)
            {
                await ebicsPasswordService.SavePasswordAsync(ebicsId, EbicsName, EbicsPassword).ConfigureAwait(true);
                await userSettingsService.SaveAsync().ConfigureAwait(true);
            }
        }

        #region Event handlers

        private void OnTransactionsServiceTransactionEntityExpired(object sender, string id)
        {
            // Static Equals compares the strings by value and also accepts nulls.
            if (Equals(transactionId, id))
            {
                OrderStep = PaymentOrderStep.Expired;
            }
        }

        #endregion

        /// <summary>
        /// Design-time sample values, shown by the designer through the parameterless constructor.
        /// </summary>
        private void InitDummyData()
        {
            TransactionValues = new List<TransactionValueEntity>
                                {
                                    new("Empfänger", "Musterbetrieb Erika Beispiel"),
                                    new("Betrag", "10.400,50€"),
                                    new("IBAN", "DE12 4568 5000 4524 8796 12"),
                                    new("SWIFT/BIC", "903BWOORT"),
                                    new("Text", "Überweisung zur Bestellung Pos 12342352"),
                                    new("VWZ", "YYYY Ultralanger mehrzeiliger Text den keiner so haben möchte. " +
                                        "Aber trotzdem muss es sein, um zu schauen ob das Trimming geht"),
                                    new("Datum", "11.06.2020"),
                                    new("Ablaufdatum", "12.06.2020 - 15:32:12 Uhr"),
                                    new("WKZ", "EUR")
                                };

            // Ebics is chosen as the step so the designer shows the password layout.
            OrderStep = PaymentOrderStep.Ebics;

            EbicsName = "Sparkasse Fürth";
            transactionId = "12345678";
            ebicsId = "12345678";
            Title = "Zahlungsauftrag";
            Description = "Leisten einer elektronischen Unterschrift zur SEPA-Überweisung";

            ReleasePaymentButtonText = "Freigeben";
            RejectPaymentButtonText = "Ablehnen";

            PaymentExpiredText = "Der Zahlungsauftrag ist abgelaufen";
            PaymentRejectedText = "Der Zahlungsauftrag wurde abgelehnt";
            PaymentReleasedText = "Der Zahlungsauftrag wurde freigegeben";
        }

        #endregion
    }
}
