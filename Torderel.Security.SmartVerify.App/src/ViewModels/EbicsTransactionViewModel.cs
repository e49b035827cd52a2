namespace Torderel.Security.SmartVerify.App.ViewModels
{
    using Torderel.Security.SmartVerify.App.ViewModels.Contract;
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
    public class EbicsTransactionViewModel : ConfirmationTransactionViewModel, IEbicsTransactionViewModel
    {
        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger<EbicsTransactionViewModel> logger;

        /// <summary>
        /// The ebics name.
        /// </summary>
        private string ebicsName;

        /// <summary>
        /// Initializes a new instance of the <see cref="EbicsTransactionViewModel"/> class.
        /// </summary>
        public EbicsTransactionViewModel()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EbicsTransactionViewModel"/> class.
        /// </summary>
        /// <param name="logger">
        /// The logger.
        /// </param>
        /// <param name="transactionsService">
        /// The transactions service.
        /// </param>
        public EbicsTransactionViewModel(
            ILogger<EbicsTransactionViewModel> logger,
            ITransactionsService transactionsService)
            : base(logger, transactionsService)
        {
            // Keeps its own typed logger; the base class logs through its own field, so both write
            // a "Constructor" line.
            this.logger = logger;
            this.logger.LogInformation("Constructor");
        }

        /// <summary>
        /// Gets the ebics name.
        /// </summary>
        /// <value>
        /// The ebics name.
        /// </value>
        public string EbicsName
        {
            get => ebicsName;

            // Display-only value; unlike ValidTo, it has no effect on State.
            set => SetProperty(ref ebicsName, value);
        }
    }
}
