namespace Torderel.Security.SmartVerify.App.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Input;
    using Common;
    using Torderel.Security.SmartVerify.App.ViewModels.Contract;
    using Torderel.Security.SmartVerify.Shared.Contract;
    using Torderel.Security.SmartVerify.Shared.Contract.Entities;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// The 'ViewModel' class is optimized to facilitate data bindings in the view.
    /// It provides public properties and commands that the view needs for display purposes.
    /// Strongly-typed views can access the specific methods and properties they need,
    /// regardless of the specific descendant type of the IBindableBase object passed for binding.
    /// ("Model-View-ViewModel Pattern with XAML-based framework" by Microsoft, 2017)
    /// See: https://docs.microsoft.com/en-us/dotnet/uwp/enterprise/model-view-viewmodel
    /// </summary>
    /// <summary>"Implementation of the ViewModel part of the MVVM pattern. (type=Class)"</summary>
    /// <stereotype>viewmodels</stereotype>
    public class ConfirmationTransactionViewModel : BindableBase, IConfirmationTransactionViewModel
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger<ConfirmationTransactionViewModel> logger;

        /// <summary>
        /// The transactions service.
        /// </summary>
        private readonly ITransactionsService transactionsService;

        /// <summary>
        /// The is disposed.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// The state
        /// </summary>
        private TransactionState state;

        /// <summary>
        /// If this instance is a torderel konto.
        /// </summary>
        private bool _isTorderelKonto;

        /// <summary>
        /// If this instance is a login icon visible.
        /// </summary>
        private bool _isLoginIconVisible;

        /// <summary>
        /// If this instance is a cred card icon visible.
        /// </summary>
        private bool _isCredCardIconVisible;

        /// <summary>
        /// The valid to.
        /// </summary>
        private DateTime validTo;

        /// <summary>
        /// The transaction values.
        /// </summary>
        private IEnumerable<TransactionValueEntity> transactionValues;

        /// <summary>
        /// The open details.
        /// </summary>
        private ICommand openDetailsCommand;

        /// <summary>
        /// The id.
        /// </summary>
        private string id;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfirmationTransactionViewModel"/> class.
        /// </summary>
        public ConfirmationTransactionViewModel()
        {
            State = TransactionState.Active;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfirmationTransactionViewModel"/> class.
        /// </summary>
        /// <param name="logger">
        /// The logger.
        /// </param>
        /// <param name="transactionsService">
        /// The transactions service.
        /// </param>
        public ConfirmationTransactionViewModel(
            ILogger<ConfirmationTransactionViewModel> logger,
            ITransactionsService transactionsService)
        {
            this.logger = logger;
            this.transactionsService = transactionsService;
            this.logger.LogInformation("Constructor");

            // The handlers stay attached until Dispose; without it, the service keeps this
            // instance alive.
            this.transactionsService.TransactionEntityExpired += OnTransactionsServiceTransactionEntityExpired;
            this.transactionsService.TransactionEntityPosted += OnTransactionsServiceTransactionEntityPosted;

            State = TransactionState.Active;
            IsCredCardIconVisible = true;
            IsLoginIconVisible = false;
        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        public string Id
        {
            get => id;
            set => SetProperty(ref id, value);
        }

        /// <summary>
        /// Gets the open details command.
        /// </summary>
        /// <value>
        /// The open details command.
        /// </value>
        public ICommand OpenDetailsCommand
        {
            get => openDetailsCommand;
            set => SetProperty(ref openDetailsCommand, value);
        }

        /// <summary>
        /// Gets the transaction values.
        /// </summary>
        /// <value>
        /// The transaction values.
        /// </value>
        public IEnumerable<TransactionValueEntity> TransactionValues
        {
            get => transactionValues;
            set => SetProperty(ref transactionValues, value);
        }

        /// <summary>
        /// Gets or sets the valid to.
        /// </summary>
        /// <value>
        /// The valid to.
        /// </value>
        public DateTime ValidTo
        {
            get => validTo;
            set
            {
                // Setting an equal time skips UpdateState, so a deadline that passes later is not
                // noticed here; only a new value triggers the check.
                if (!Equals(validTo, value))
                {
                    validTo = value;
                    // The state is updated before ValidTo raises its change, so a view reacting to
                    // ValidTo already sees the new State.
                    UpdateState();
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public TransactionState State
        {
            get => state;
            private set => SetProperty(ref state, value);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a torderel konto.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is a torderel konto; otherwise, <c>false</c>.
        /// </value>
        public bool IsTorderelKonto
        {
            get => _isTorderelKonto;
            set => SetProperty(ref _isTorderelKonto, value);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a login icon visible.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is a login icon visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsLoginIconVisible
        {
            get => _isLoginIconVisible;

            set => SetProperty(ref _isLoginIconVisible, value);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a cred card icon visible.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is a cred card icon visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsCredCardIconVisible
        {
            get => _isCredCardIconVisible;

            set => SetProperty(ref _isCredCardIconVisible, value);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            logger?.LogInformation(nameof(Dispose));
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !isDisposed)
            {
                // The parameterless constructor leaves the service null and attaches nothing.
                this.transactionsService?.TransactionEntityPosted -= OnTransactionsServiceTransactionEntityPosted;
                this.transactionsService?.TransactionEntityExpired -= OnTransactionsServiceTransactionEntityExpired;

                this.isDisposed = true;
            }
        }

        /// <summary>
        /// The on transactions service transaction entity posted.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="transactionId">
        /// The transaction id.
        /// </param>
        private void OnTransactionsServiceTransactionEntityPosted(object sender, string transactionId)
        {
            // Only an active transaction moves on: a posted or expired state is final, so a late
            // expiry cannot overwrite Posted and a late post cannot overwrite Expired.
            if (Equals(id, transactionId) && Equals(State, TransactionState.Active))
            {
                State = TransactionState.Posted;
            }
        }

        /// <summary>
        /// The on transactions service transaction entity expired.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="transactionId">
        /// The transaction id.
        /// </param>
        private void OnTransactionsServiceTransactionEntityExpired(object sender, string transactionId)
        {
            // The same guard as for posting; whichever event arrives first for this Id decides the
            // final state.
            if (Equals(id, transactionId) && Equals(State, TransactionState.Active))
            {
                State = TransactionState.Expired;
            }
        }

        /// <summary>
        /// The update state.
        /// </summary>
        private void UpdateState()
        {
            // ValidTo is compared against UTC time, so callers must set it in UTC; a local time
            // would shift expiry by the zone offset.
            if (Equals(State, TransactionState.Active) && validTo < DateTime.UtcNow)
            {
                State = TransactionState.Expired;
            }
        }
    }
}
