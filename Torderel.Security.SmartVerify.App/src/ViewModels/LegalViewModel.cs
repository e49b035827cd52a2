namespace Torderel.Security.SmartVerify.App.ViewModels
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using Common;
    using Torderel.Security.SmartVerify.App.ViewModels.Commands;
    using Torderel.Security.SmartVerify.App.ViewModels.Contract;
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
    public class LegalViewModel : BindableBase, ILegalViewModel
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger<LegalViewModel> logger;

        /// <summary>
        /// The is disposed.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="LegalViewModel"/> class.
        /// </summary>
        public LegalViewModel()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LegalViewModel"/> class.
        /// </summary>
        /// <param name="logger">
        /// The logger.
        /// </param>
        /// <param name="commandFactory">
        /// The command factory.
        /// </param>
        public LegalViewModel(
            ILogger<LegalViewModel> logger,
            ICommandFactory commandFactory)
        {
            this.logger = logger;
            this.logger.LogInformation("Constructor");

            // The commands are created only in this constructor; under the parameterless
            // constructor they stay null.
            this.NavigateToTermsOfUse = commandFactory.CreateAsyncCommand(ExecuteNavigateToTermsOfUse);
            this.NavigateToImprint = commandFactory.CreateAsyncCommand(ExecuteNavigateToImprint);
            this.NavigateToPrivacy = commandFactory.CreateAsyncCommand(ExecuteNavigateToPrivacy);
        }

        /// <summary>
        /// Gets the navigate to terms of service.
        /// </summary>
        /// <value>
        /// The navigate to terms of service.
        /// </value>
        public IAsyncCommand NavigateToTermsOfUse { get; }

        /// <summary>
        /// Gets the navigate to imprint.
        /// </summary>
        /// <value>
        /// The navigate to imprint.
        /// </value>
        public IAsyncCommand NavigateToImprint { get; }

        /// <summary>
        /// Gets the navigate to privacy.
        /// </summary>
        /// <value>
        /// The navigate to privacy.
        /// </value>
        public IAsyncCommand NavigateToPrivacy { get; }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.logger.LogInformation(nameof(Dispose));
            this.Dispose(true);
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
                this.isDisposed = true;
            }
        }

        /// <summary>
        /// The execute navigate to privacy.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task ExecuteNavigateToPrivacy()
        {
            this.logger.LogInformation(nameof(ExecuteNavigateToPrivacy));
            await StartBrowserProcessAsync(new Uri("https://go.legal.example/datenschutz"));
        }

        /// <summary>
        /// The execute navigate to imprint.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task ExecuteNavigateToImprint()
        {
            this.logger.LogInformation(nameof(ExecuteNavigateToImprint));
            await StartBrowserProcessAsync(new Uri("https://go.legal.example/impressum"));
        }

        /// <summary>
        /// The execute navigate to terms of use.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task ExecuteNavigateToTermsOfUse()
        {
            this.logger.LogInformation(nameof(ExecuteNavigateToTermsOfUse));
            await StartBrowserProcessAsync(new Uri("https://go.legal.example/agb"));
        }

        /// <summary>
        /// The start browser process async.
        /// </summary>
        /// <param name="link">
        /// The link.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task StartBrowserProcessAsync(Uri link)
        {
            // AbsoluteUri gives the normalized form of the link, which is passed to the shell so
            // that the default browser opens it.
            var psi = new ProcessStartInfo(link.AbsoluteUri)
            {
                UseShellExecute = true,
            };

            // The launch runs on the thread pool; a failure is logged with the link and not
            // rethrown, so the command completes normally.
            await Task.Run(() =>
                   {
                       try
                       {
                           Process.Start(psi)?.Dispose();
                       }
                       catch (Exception e)
                       {
                           this.logger.LogError(
                               "Error (Exception) - {ExceptionMessage} - A browser process to open a link could not be started. Link: {LinkAbsoluteUri}",
                               e.Message,
                               link.AbsoluteUri);
                       }
                   });
        }
    }
}
