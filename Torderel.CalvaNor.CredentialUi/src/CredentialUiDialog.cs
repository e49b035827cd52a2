using Torderel.CalvaNor.CredentialUi.Contract;
using Torderel.CalvaNor.CredentialUi.ViewModels;
using Torderel.CalvaNor.CredentialUi.Views;
using Torderel.CalvaNor.Ui.Commons;
using Torderel.CalvaNor.Ui.Styles.Common;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;


namespace Torderel.CalvaNor.CredentialUi
{
    /// <summary>
    /// UI component for the credential UI
    /// </summary>
    public class CredentialUiDialog : ICredentialUiService, System.IDisposable
    {
        private readonly ILogger _logger;
        private readonly UiThread _viewerThread;
        private readonly CredentialUiViewModel _viewModel;
        private readonly CredentialUiWindow _view;
        private bool _disposedValue;


        /// <summary>
        /// Creating the dialog starts a dedicated STA UI thread and blocks until the window has
        /// been constructed there. Any exception thrown by the window constructor is rethrown here
        /// on the caller's thread.
        /// </summary>
        public CredentialUiDialog(ILogger logger, CredentialUiConfig config)
        {
            _logger = logger;
            Config = config;
            _viewModel = new CredentialUiViewModel(this);
            _viewerThread = new UiThread(_logger, _viewModel);
            // From here on, every access to _view must go through _view.Dispatcher, because the
            // window belongs to the UI thread and not to the calling thread.
            _view = _viewerThread.Start();
        }

        /// <summary>
        /// Use to change the configuration after is has been presented
        /// This can be useful when the localization needs to be changed e.g.
        /// after a CurrentUICulture change.
        /// </summary>
        /// <param name="config">New config</param>
        public void UpdateConfig(CredentialUiConfig config)
        {
            Config = config;
            // The view model is updated synchronously on the UI thread, so the new config is
            // applied before HasConfigChanged is set.
            _view.Dispatcher?.Invoke(() => _viewModel.UpdateConfig(Config));
            _view.HasConfigChanged = true;
        }

        /// <summary>
        /// UI configuration
        /// </summary>
        public CredentialUiConfig Config { get; private set; }

        /// <summary>
        /// Typed in input data by user when trying to generate Token
        /// for the purpose input field identification
        /// </summary>
        public IDictionary<string, SecureString> SecureInput { get; set; } = new Dictionary<string, SecureString>();

        /// <summary>
        /// Typed in input data by user when trying to generate Token
        /// for the purpose input field identification
        /// </summary>
        public IDictionary<string, string> TextInput { get; set; } = new Dictionary<string, string>();

        /// <summary>An event that is raised when the ActionButton is clicked.</summary>
        public event System.EventHandler? ActionButtonClicked;

        /// <summary>An event that is raised when the CancelButton is clicked.</summary>
        public event System.EventHandler? CancelButtonClicked;

        /// <summary>An event that is raised when a link is clicked.</summary>
        public event System.EventHandler<string>? LinkClicked;

        /// <summary>An event that is raised when the view is closing.</summary>
        public event System.Func<bool>? ViewClosing;

        /// <summary>An event that is raised when the view is closed.</summary>
        public event System.EventHandler? ViewClosed;

        /// <summary>An event that is raised when the DiagInfo details view is requested.</summary>
        public event System.EventHandler? DiagnosticInfo;

        /// <summary>Raises the <see cref="E:ActionButtonClicked" /> event.</summary>
        public void OnActionButtonClicked()
        {
            ActionButtonClicked?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>Raises the <see cref="E:CancelButtonClicked" /> event.</summary>
        public void OnCancelButtonClicked()
        {
            CancelButtonClicked?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>Raises the <see cref="E:LinkClicked" /> event.</summary>
        public void OnLinkClicked(string actionUri)
        {
            LinkClicked?.Invoke(this, actionUri);
        }

        /// <summary>Raises the <see cref="E:ViewClosing" /> event.</summary>
        public bool OnViewClosing()
        {
            // With no subscriber the result is false. When several handlers are attached, only the
            // return value of the last one is kept.
            return ViewClosing?.Invoke() ?? false;
        }

        /// <summary>Raises the <see cref="E:ViewClosed" /> event.</summary>
        public void OnViewClosed()
        {
            ViewClosed?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>Raises the <see cref="E:DiagnosticInfo" /> event.</summary>
        public void OnDiagnosticInfo()
        {
            DiagnosticInfo?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Displays the credential user interface.
        /// </summary>
        /// <param name="parent">IWin32Window the UI will be bound to, if any.</param>
        public void Show(nint? parent)
        {
            // Invoke blocks the caller until the window is shown. BringToFront then issues a
            // second, separate dispatcher call.
            _view.Dispatcher?.Invoke(() =>
            {
                if (parent != null)
                {
                    // The owner must be set before the window is shown, so the dialog stays tied
                    // to the native parent window.
                    new WindowInteropHelper(_view).Owner = parent.Value;
                }
                _view.Show();
            });
            BringToFront();
        }

        /// <summary>
        /// Tries to bring the view on top of the others.
        /// </summary>
        public void BringToFront()
        {
            _view.Dispatcher?.Invoke(
            () =>
            {
                var broughtToFront = _view.BringToFront(_logger);
                // When normal activation fails, the window is only raised without taking focus.
                // Input focus is then cleared so keystrokes are not captured by a window the user
                // is not focused on.
                if (!broughtToFront)
                {
                    _logger.LogInformation("not able to bring to front, using topmost workaround");
                    _view.BringToFrontWithoutFocus();

                    _view.ClearInputFocus();
                }
            });
        }

        /// <summary>
        /// Displays the credential user interface as dialog window.
        /// </summary>
        /// <param name="parent">IWin32Window the UI will be bound to, if any.</param>
        public bool? ShowDialog(nint? parent = null)
        {
            // This blocks the caller until the modal loop on the UI thread ends. It returns null
            // if the view has no dispatcher.
            return _view.Dispatcher?.Invoke(() =>
            {
                if (parent != null)
                {
                    new WindowInteropHelper(_view).Owner = parent.Value;
                }
                return _view.ShowDialog();
            });
        }

        /// <summary>
        /// Closes the view.
        /// </summary>
        public async Task Close()
        {
            var dispatcher = _view.Dispatcher;

            // Posting to a dispatcher that is shutting down or already shut down would not run the
            // close. In that case the method simply completes without doing anything.
            if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
            {
                await dispatcher.InvokeAsync(() => _view.ForceClose());
            }
        }

        /// <summary>
        /// Clears the input field.
        /// </summary>
        /// <param name="id"></param>
        public void ClearInput(string id)
        {
            _viewModel.ClearInput(id);
        }

        /// <summary>Gets or sets a value indicating whether the UI is busy.
        /// While <c>true</c> either the views input controls are disabled, the action links are disabled and the busy indicator is shown.</summary>
        public bool Busy
        {
            get => _viewModel.Busy;
            set => _viewModel.Busy = value;
        }

        /// <summary>
        /// Displays error messages for one of the input controls.
        /// </summary>
        /// <param name="idErrorTuples">Tuples of input elements ids and respective error messages.</param>
        public void SetInputErrors(IEnumerable<Tuple<string, ErrorObject>> idErrorTuples)
        {
            _viewModel.SetInputErrors(idErrorTuples);
        }

        /// <summary>
        /// Displays error messages for one of the input controls.
        /// </summary>
        /// <param name="id">Id of the input element.</param>
        /// <param name="error">Input error details to display.</param>
        public void SetInputError(string id, ErrorObject error)
        {
            _viewModel.SetInputError(id, error);
        }

        /// <summary>
        /// Clears the display of an error message for the provided input control.
        /// </summary>
        /// <param name="id">Id of the input element.</param>
        public void ClearInputError(string id)
        {
            _viewModel.ClearInputError(id);
        }

        /// <summary>
        /// Displays error message for the credential view.
        /// </summary>
        /// <param name="error">Action error details to display.</param>
        public void SetActionError(ErrorObject error)
        {
            _viewModel.SetActionError(error);
        }

        /// <summary>
        /// Clears the display of an error message for the Credential UI.
        /// </summary>
        public void ClearActionError()
        {
            _viewModel.ClearActionError();
        }

        /// <summary>
        /// Adds a link to the UI.
        /// </summary>
        /// <param name="linkConfig">Link configuration values.</param>
        public void AddLink(LinkConfig linkConfig)
        {
            _viewModel.Links.Add(new LinkConfigurationViewModel(linkConfig.Text, linkConfig.ActionUri, linkConfig.AutomationId, linkConfig.ToolTip));
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects)
                    foreach (var value in SecureInput.Values)
                    {
                        value.Dispose();
                    }
                    SecureInput.Clear();
                    // This shuts down the UI thread's dispatcher and joins the thread. It blocks
                    // until the thread has exited.
                    _viewerThread.Dispose();
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // for managed stuff 'true' for unmanaged stuff 'false' but there is no unmanaged stuff anymore
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets the culture of the current input language.
        /// </summary>
        public CultureInfo InputLanguage => _view.InputLanguage;


        /// <summary>
        /// This class holds the startup state handed from the UI thread back to the thread that
        /// created the dialog.
        /// </summary>
        private class UiThreadStart(
            ILogger logger, CredentialUiViewModel viewModel)
        {
            private ILogger _logger = logger;
            private CredentialUiViewModel _viewModel = viewModel;
            /// <summary>
            /// The event is signalled exactly once, whether window construction succeeds or fails,
            /// so GetView never waits forever on a constructor exception.
            /// </summary>
            private readonly AutoResetEvent _initSignal = new(false);
            private CredentialUiWindow _view;
            private Exception _exception;


            public void ThreadStart()
            {
                try
                {
                    _view = new CredentialUiWindow(_logger, _viewModel);
                }
                catch (System.Exception ex)
                {
                    _logger.LogError("Error in view thread");
                    _exception = ex;
                }
                _initSignal.Set();
                // A window that failed to build gets no message loop, so the thread ends here.
                if (_exception != null)
                {
                    return;
                }

                // This runs the message loop for the window on this thread. It returns only after
                // the dispatcher is shut down, for example from UiThread.Dispose.
                Dispatcher.Run();

            }

            public CredentialUiWindow GetView()
            {
                // This blocks until ThreadStart has either built the window or captured the
                // failure.
                _initSignal.WaitOne();
                if (_exception != null)
                {
                    // Rethrowing this way replaces the original stack trace with this location.
                    throw _exception;
                }

                return _view;
            }
        }

        class UiThread : IDisposable
        {
            private readonly Thread _thread;
            private readonly UiThreadStart _threadStart;


            public UiThread(
                ILogger logger, CredentialUiViewModel viewModel)
            {
                _threadStart = new UiThreadStart(logger, viewModel);
                _thread = new Thread(_threadStart.ThreadStart);
                // WPF windows require a single-threaded apartment.
                _thread.SetApartmentState(ApartmentState.STA);
                // As a background thread, it does not keep the process alive if Dispose is never
                // called.
                _thread.IsBackground = true;
            }


            public CredentialUiWindow Start()
            {
                _thread.Start();

                return _threadStart.GetView();
            }

            public void Dispose()
            {
                // The thread is found through its dispatcher. If no dispatcher exists for it, only
                // the Join is performed.
                Dispatcher.FromThread(_thread)?.InvokeShutdown();
                _thread.Join();
            }
        }
    }
}
