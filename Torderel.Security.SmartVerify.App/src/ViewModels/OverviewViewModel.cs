/*
 * Backs the overview screen that lists pending transactions for the smart card user and shows the
 * outcome of each refresh as a display mode. The constructor builds the commands, the greeting and
 * the list from the transactions service. It then subscribes to the service's add and remove
 * events, which keep the list in step, and to the adapter's authentication change, which starts a
 * refresh. Refreshes go through ExecuteUpdateAsync, which asks the service to update and maps the
 * returned error code to OverviewMode. Entities become item view models resolved from the
 * application service provider, each with a command that opens its payment order; Dispose detaches
 * the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    public class OverviewViewModel : BindableBase, IOverviewViewModel
    {
        /// <summary>
        /// Set once the handlers have been detached, so a second Dispose call does nothing.
        /// </summary>
        private bool isDisposed;

        private readonly IViewModelNavigator viewModelNavigator;
        private readonly ITransactionsService transactionsService;
        private readonly ISmartCardServiceAdapter smartCardServiceAdapter;
        private readonly ICommandFactory commandFactory;
        private readonly ILogger<OverviewViewModel> logger;

        /// <summary>
        /// Replaced as a whole by InitializeProperties and changed item by item by the add and
        /// remove handlers.
        /// </summary>
        private ObservableCollection<ITransactionViewModel> transactions;
        private OverviewMode overviewMode;
        private string greetingText;
        /// <summary>
        /// Backing field for UpdateCommand, reassigned on every InitializeProperties call.
        /// </summary>
        private ICommand updateCommand;

        public OverviewViewModel()
        {
            // for design forms
            OverviewMode = OverviewMode.Overview;
            GreetingText = "Hallo Max Mustermann";
            Transactions = CreateDummyTransactions();
        }

        /// <summary>
        /// Run-time constructor; the instance stays subscribed to both services until Dispose is
        /// called.
        /// </summary>
        public OverviewViewModel(ILogger<OverviewViewModel> logger, IViewModelNavigator viewModelNavigator, ITransactionsService transactionsService, ISmartCardServiceAdapter smartCardServiceAdapter, ICommandFactory commandFactory)
        {
            this.viewModelNavigator = viewModelNavigator;
            this.transactionsService = transactionsService;
            this.smartCardServiceAdapter = smartCardServiceAdapter;
            this.commandFactory = commandFactory;
            this.logger = logger;

            logger.LogInformation("Constructor");

            InitializeProperties();

            // Subscribing after InitializeProperties means Transactions already holds a collection
            // when the first added event calls Add on it.
            this.transactionsService.TransactionEntityAdded += OnTransactionsServiceTransactionEntityAdded;
            this.transactionsService.TransactionEntityRemoved += OnTransactionsServiceTransactionEntityRemoved;
            this.smartCardServiceAdapter.IsAuthenticatedChanged += OnSmartCardServiceAdapterIsAuthenticatedChanged;
        }

        #region Properties

        /// <summary>
        /// Holds Transition while properties are rebuilt, then the mode that UpdateOverviewMode
        /// picks from the last update result.
        /// </summary>
        public OverviewMode OverviewMode
        {
            get => overviewMode;
            set => SetProperty(ref overviewMode, value);
        }

        public string GreetingText
        {
            get => greetingText;
            set => SetProperty(ref greetingText, value);
        }

        /// <summary>
        /// Only this class assigns a new collection; SetProperty notifies bindings when it does.
        /// </summary>
        public ObservableCollection<ITransactionViewModel> Transactions
        {
            get => transactions;
            private set => SetProperty(ref transactions, value);
        }

        /// <summary>
        /// The setter does not go through SetProperty, so bindings are not told when
        /// InitializeProperties swaps in a new command; every read and write is logged.
        /// </summary>
        public ICommand UpdateCommand
        {
            get
            {
                logger.LogWarning("UpdateCommand get {0}", updateCommand);

                return updateCommand;
            }

            set
            {
                updateCommand = value;

                logger.LogWarning("UpdateCommand set {0}", updateCommand);
            }
        }

        /// <summary>
        /// Opens the help page in the default browser; recreated together with UpdateCommand.
        /// </summary>
        public IAsyncCommand NavigateToHelpDocumentCommand { get; private set; }

        #endregion Properties

        #region IViewModel

        /// <summary>
        /// Expects at least two boolean arguments, or the index or cast throws. The first asks for
        /// a full rebuild after an authentication change and the second for a plain refresh. When
        /// both are true, only the first branch runs.
        /// </summary>
        public async void NavigatedTo(params object[] parameter)
        {
            logger.LogInformation("NavigatedTo");

            var handleAuthenticationStateChange = (bool)parameter[0];
            var tryAgainWithStart = (bool)parameter[1];

            if (handleAuthenticationStateChange)
            {
                // state could change - update full view
                InitializeProperties();

                await ExecuteUpdateAsync();

                // With exactly one transaction after the update, the list is skipped and its
                // detail opens at once; for example, a single entry keyed "t1" leads to NavigateTo
                // with "t1".
                if (transactionsService.TransactionEntities.Count == 1)
                {
                    var transactionId = transactionsService.TransactionEntities.First().Key;
                    viewModelNavigator.NavigateTo<IPaymentOrderViewModel>(transactionId);
                }
            }
            else if (tryAgainWithStart)
            {
                await ExecuteUpdateAsync();
            }
        }

        #endregion IViewModel

        #region IDisposable

        public void Dispose()
        {
            logger.LogInformation("Dispose");

            Dispose(true);
            // Cleanup has already run, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path does work; Dispose(false) leaves the subscriptions in place.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !isDisposed)
            {
                transactionsService.TransactionEntityAdded -= OnTransactionsServiceTransactionEntityAdded;
                transactionsService.TransactionEntityRemoved -= OnTransactionsServiceTransactionEntityRemoved;
                smartCardServiceAdapter.IsAuthenticatedChanged -= OnSmartCardServiceAdapterIsAuthenticatedChanged;

                isDisposed = true;
            }
        }

        #endregion IDisposable

        #region Private methods

        /// <summary>
        /// Rebuilds both commands, sets Transition until the next update reports a result, reads
        /// the adapter's user name for the greeting and replaces the list with a fresh one built
        /// from the service's current entities.
        /// </summary>
        private void InitializeProperties()
        {
            UpdateCommand = commandFactory.CreateAsyncCommand(ExecuteUpdateAsync);
            NavigateToHelpDocumentCommand = commandFactory.CreateAsyncCommand(ExecuteNavigateToServerFailureDhcDocument);

            OverviewMode = OverviewMode.Transition;
            GreetingText = $"Hallo {smartCardServiceAdapter.UserName}";
            Transactions = CreateTransactions();
        }

        private async Task ExecuteNavigateToServerFailureDhcDocument()
        {
            logger.LogInformation("ExecuteNavigateToServerFailureDhcDocument");

            await StartBrowserProcessAsync(new Uri("https://www.help.example/hilfe/1020501"));
        }

        #region UI

        /// <summary>
        /// UseShellExecute lets the operating system open the URI with its default handler.
        /// Process.Start runs on a pool thread, and an exception there is logged instead of
        /// rethrown, so a failed start does not fault the returned task.
        /// </summary>
        private async Task StartBrowserProcessAsync(Uri link)
        {
            var psi = new ProcessStartInfo(link.AbsoluteUri)
            {
                UseShellExecute = true
            };

            await Task.Run(() =>
            {
                try
                {
                    Process.Start(psi);
                }
                catch (Exception exception)
                {
                    logger.LogError("Error (Exception) - {ExceptionMessage} - A browser process to open a link could not be started. Link: {LinkAbsoluteUri}", exception.Message, link.AbsoluteUri);
                }
            });
        }

        /// <summary>
        /// The event argument is the key of the new entity, which is read back through the
        /// service's TransactionEntities indexer, so the entity must already be stored there when
        /// the event is raised.
        /// </summary>
        private void OnTransactionsServiceTransactionEntityAdded(object sender, string e)
        {
            logger.LogInformation("OnTransactionsServiceTransactionEntityAdded");

            var transactionViewModel = CreateTransactionViewModel(transactionsService.TransactionEntities[e]);
            Transactions.Add(transactionViewModel);
        }

        private void OnTransactionsServiceTransactionEntityRemoved(object sender, string e)
        {
            logger.LogInformation("OnTransactionsServiceTransactionEntityRemoved");

            // Static Equals tolerates a null Id; when no item matches, FirstOrDefault yields null
            // and Remove leaves the collection unchanged.
            var transactionViewModel = Transactions.FirstOrDefault(x => Equals(x.Id, e));
            Transactions.Remove(transactionViewModel);
        }

        private void OnSmartCardServiceAdapterIsAuthenticatedChanged(object sender, bool isAuthenticated)
        {
            // https://stackoverflow.com/a/21750620
            // avoid dead locks
            ExecuteUpdateAsync().ConfigureAwait(true);
        }

        private async Task ExecuteUpdateAsync()
        {
            logger.LogInformation("Begin {0}", nameof(ExecuteUpdateAsync));

            // ConfigureAwait(true) resumes on the captured context, so UpdateOverviewMode sets the
            // bound OverviewMode from the context the update started on.
            var apiError = await transactionsService.UpdateTransactionsAsync().ConfigureAwait(true);

            // Both outcomes are logged, the success case at warning level.
            if (apiError == TmsApiError.None)
            {
                logger.LogWarning("ExecuteUpdateAsync - apiError {0}", apiError);
            }
            else
            {
                logger.LogError("Error - ExecuteUpdateAsync - apiError {0}", apiError);
            }

            UpdateOverviewMode(apiError);

            logger.LogInformation("End {0}", nameof(ExecuteUpdateAsync));
        }

        private void UpdateOverviewMode(TmsApiError apiError)
        {
            logger.LogInformation("Begin {0}", nameof(UpdateOverviewMode));

            if (apiError == TmsApiError.None)
            {
                logger.LogWarning("UpdateOverviewMode - apiError {0}", apiError);
            }
            else
            {
                logger.LogError("Error - UpdateOverviewMode - apiError {0}", apiError);
            }

            // Four server-side errors share one mode; for example, RequestOrdersFailed sets
            // OverviewMode to ServerFailure. Any enum value not listed throws, and the exception
            // leaves ExecuteUpdateAsync after the service call has already finished.
            switch (apiError)
            {
                case TmsApiError.None:
                    OverviewMode = OverviewMode.Overview;
                    break;

                case TmsApiError.ConnectionFailure:
                    OverviewMode = OverviewMode.ConnectionFailure;
                    break;

                case TmsApiError.InvalidTorderelCertificate:
                case TmsApiError.RequestOrdersFailed:
                case TmsApiError.ServerFailure:
                case TmsApiError.ServerFailureDhcRequestWrong:
                    OverviewMode = OverviewMode.ServerFailure;
                    break;

                case TmsApiError.SystemTimeFailure:
                    OverviewMode = OverviewMode.SystemTimeFailure;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(apiError), apiError, "Unknown enum state");
            }

            logger.LogInformation("End {0}", nameof(UpdateOverviewMode));
        }

        private ObservableCollection<ITransactionViewModel> CreateTransactions()
        {
            var transactions = new ObservableCollection<ITransactionViewModel>();

            // Items follow the enumeration order of the service's Values, so the list order is
            // whatever that collection yields.
            foreach (var transactionEntity in transactionsService.TransactionEntities.Values)
            {
                var transactionViewModel = CreateTransactionViewModel(transactionEntity);
                transactions.Add(transactionViewModel);
            }

            return transactions;
        }

        /// <summary>
        /// Returns null when the entity is none of the three handled types. The checks are separate
        /// ifs, so an entity matching more than one type ends with the last match.
        /// GetRequiredService throws if the requested interface is not registered.
        /// </summary>
        private ITransactionViewModel CreateTransactionViewModel(TransactionEntity transactionEntity)
        {
            ITransactionViewModel result = null;

            if (transactionEntity is ConfirmationTransactionEntity confirmation)
            {
                var confirmationTransactionViewModel = App.ServiceProvider.GetRequiredService<IConfirmationTransactionViewModel>();
                confirmationTransactionViewModel.Id = confirmation.Id;
                confirmationTransactionViewModel.TransactionValues = confirmation.OverviewValueEntities;
                confirmationTransactionViewModel.ValidTo = confirmation.ValidTo;
                // The lambda captures this entity's Id, so each item's command opens its own
                // payment order.
                confirmationTransactionViewModel.OpenDetailsCommand = commandFactory.CreateAsyncCommand(() => ExecuteOpenReleasePaymentOrder(confirmation.Id));
                result = confirmationTransactionViewModel;
            }

            if (transactionEntity is EbicsTransactionEntity ebics)
            {
                var ebicsTransactionViewModel = App.ServiceProvider.GetRequiredService<IEbicsTransactionViewModel>();
                ebicsTransactionViewModel.Id = ebics.Id;
                // Beyond the shared fields, only this kind also carries EbicsName.
                ebicsTransactionViewModel.OpenDetailsCommand = commandFactory.CreateAsyncCommand(() => ExecuteOpenReleasePaymentOrder(ebics.Id));
                ebicsTransactionViewModel.TransactionValues = ebics.OverviewValueEntities;
                ebicsTransactionViewModel.ValidTo = ebics.ValidTo;
                ebicsTransactionViewModel.EbicsName = ebics.EbicsName;
                result = ebicsTransactionViewModel;
            }

            if (transactionEntity is KontoTransactionEntity konto)
            {
                var kontoTransactionViewModel = App.ServiceProvider.GetRequiredService<IKontoTransactionViewModel>();
                kontoTransactionViewModel.Id = konto.Id;
                kontoTransactionViewModel.TransactionValues = konto.OverviewValueEntities;
                kontoTransactionViewModel.ValidTo = konto.ValidTo;
                kontoTransactionViewModel.OpenDetailsCommand = commandFactory.CreateAsyncCommand(() => ExecuteOpenReleasePaymentOrder(konto.Id));
                result = kontoTransactionViewModel;
            }

            return result;
        }

        /// <summary>
        /// Navigation is synchronous; returning a completed task lets it fit the async command
        /// factory.
        /// </summary>
        private Task ExecuteOpenReleasePaymentOrder(string id)
        {
            viewModelNavigator.NavigateTo<IPaymentOrderViewModel>(id);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Design-time sample data for the parameterless constructor. The commands are null, so the
        /// items do nothing when clicked. ValidTo is set relative to the current time, from now to
        /// fifteen hours ahead, giving the expiry display varied values.
        /// </summary>
        private static ObservableCollection<ITransactionViewModel> CreateDummyTransactions()
        {
            IAsyncCommand openDetailCommand = null;

            return new ObservableCollection<ITransactionViewModel>(new List<ITransactionViewModel>
            {
                new ConfirmationTransactionViewModel
                {
                    Id = "uid0",
                    OpenDetailsCommand = openDetailCommand,
                    TransactionValues = new List<TransactionValueEntity>
                    {
                        new TransactionValueEntity("EMPFÄNGER", "Scheinerei Xaver Huber"),
                        new TransactionValueEntity("Betrag", "10.400,50€")
                    },
                    ValidTo = DateTime.Now + TimeSpan.FromHours(5)
                },
                new ConfirmationTransactionViewModel
                {
                    Id = "uid1",
                    OpenDetailsCommand = openDetailCommand,
                    TransactionValues = new List<TransactionValueEntity>
                    {
                        new TransactionValueEntity("EMPFÄNGER", "Malermeister Müller"),
                        new TransactionValueEntity("Betrag", "4.750,24€")
                    },
                    ValidTo = DateTime.Now + TimeSpan.FromHours(3)
                },
                new EbicsTransactionViewModel
                {
                    Id = "uid2",
                    OpenDetailsCommand = openDetailCommand,
                    TransactionValues = new List<TransactionValueEntity>
                    {
                        new TransactionValueEntity("EMPFÄNGER", "Kfz Handel & Ersatzteile"),
                        new TransactionValueEntity("Betrag", "9.400,54€")
                    },
                    ValidTo = DateTime.Now + TimeSpan.FromHours(10)
                },
                new ConfirmationTransactionViewModel
                {
                    Id = "uid3",
                    OpenDetailsCommand = openDetailCommand,
                    TransactionValues = new List<TransactionValueEntity>
                    {
                        new TransactionValueEntity("EMPFÄNGER", "Straßenmeisterei"),
                        new TransactionValueEntity("Betrag", "200,00€")
                    },
                    ValidTo = DateTime.Now + TimeSpan.FromHours(15)
                },
                new EbicsTransactionViewModel
                {
                    Id = "uid4",
                    OpenDetailsCommand = openDetailCommand,
                    TransactionValues = new List<TransactionValueEntity>
                    {
                        new TransactionValueEntity("EMPFÄNGER", "Discounter \"um die Ecke\""),
                        new TransactionValueEntity("Betrag", "12.200,99€")
                    },
                    ValidTo = DateTime.Now
                }
            });
        }

        #endregion UI

        #endregion Private methods
    }
}
