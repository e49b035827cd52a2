namespace Torderel.Security.SmartVerify.App.ViewModels
{
    using Contract;
    using Torderel.Security.SmartVerify.Shared.Contract;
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
    public class KontoTransactionViewModel : ConfirmationTransactionViewModel, IKontoTransactionViewModel
    {
        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger<KontoTransactionViewModel> logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="KontoTransactionViewModel" /> class.
        /// </summary>
        public KontoTransactionViewModel()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KontoTransactionViewModel"/> class.
        /// </summary>
        /// <param name="logger">
        /// The logger.
        /// </param>
        /// <param name="transactionsService">
        /// The transactions service.
        /// </param>
        public KontoTransactionViewModel(
            ILogger<KontoTransactionViewModel> logger,
            ITransactionsService transactionsService)
            : base(logger, transactionsService)
        {
            this.logger = logger;
            this.logger.LogInformation("Constructor");

            // These flags override the base defaults, which show the card icon and hide the login
            // icon, so they must be set after the base constructor runs.
            IsTorderelKonto = true;
            IsLoginIconVisible = true;
            IsCredCardIconVisible = false;
        }
    }
}
