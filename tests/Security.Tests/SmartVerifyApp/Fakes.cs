/*
 * In-memory fakes of the app's services, shared by the view model tests. Each keeps only what a
 * test reads back: save counters, a stored password, a settable authentication result and the
 * shown view model. Events the tests never raise have empty accessors, and members off the tests'
 * path throw NotSupportedException. Tests hand the fakes to view model constructors, then drive
 * changes through SetAuthenticated and Navigator.Show so the view models' handlers run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;

namespace Security.Tests.SmartVerifyApp;

// The app's AsyncCommand logs through App.ServiceProvider, a WPF type; these commands only run the action.
internal sealed class Commands : ICommandFactory
{
    /// <summary>
    /// Every overload ignores canExecute, so CanExecute depends only on IsActive, which defaults to
    /// true.
    /// </summary>
    public IAsyncCommand CreateAsyncCommand(Func<Task> execute) => new Command(execute);
    public IAsyncCommand CreateAsyncCommand(Func<Task> execute, bool isActive) => new Command(execute) { IsActive = isActive };
    public IAsyncCommand CreateAsyncCommand(Func<Task> execute, Func<bool>? canExecute) => new Command(execute);
    public IAsyncCommand CreateAsyncCommand(Func<Task> execute, Func<bool>? canExecute, bool isActive) => new Command(execute) { IsActive = isActive };

    /// <summary>
    /// CanExecuteChanged has empty accessors and never fires, so a change of IsActive is seen only
    /// by calling CanExecute again.
    /// </summary>
    private sealed class Command(Func<Task> execute) : IAsyncCommand
    {
        private bool isActive = true;
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool IsActive { set => isActive = value; }
        public bool CanExecute(object? parameter) => isActive;
        /// <summary>
        /// The task is discarded, so a failure in the action does not reach the caller; tests that
        /// need the outcome await ExecuteAsync.
        /// </summary>
        public void Execute(object? parameter) => _ = ExecuteAsync();
        public Task ExecuteAsync() => execute();
    }
}

/// <summary>
/// AuthenticateAsync returns whatever Result holds and ignores the PIN and certificate.
/// IsAuthenticated changes only through SetAuthenticated or DeAuthenticate.
/// </summary>
internal sealed class Adapter : ISmartCardServiceAdapter
{
    public event EventHandler<bool>? IsAuthenticatedChanged;
    public event EventHandler<bool>? IsSmartCardInsertedChanged { add { } remove { } }
    public event EventHandler<bool>? IsKeyPadReaderChanged { add { } remove { } }
    public AuthenticateResult? Result { get; set; }
    public bool IsAvailable => true;
    public bool IsAuthenticated { get; private set; }
    public bool IsKeyPadReader => false;
    public bool IsSmartCardInserted => true;
    public string UserName { get; set; } = string.Empty;
    public string SerialNumber => "1";
    public X509Certificate2 Certificate => throw new NotSupportedException();
    public Task<AuthenticateResult> AuthenticateAsync(SecureString pin, X509Certificate2? certificate = null) => Task.FromResult(Result!);
    public void DeAuthenticate() => SetAuthenticated(false);
    /// <summary>
    /// The property is assigned before the event fires, so handlers reading IsAuthenticated see the
    /// value passed in the event.
    /// </summary>
    public void SetAuthenticated(bool value) => IsAuthenticatedChanged?.Invoke(this, IsAuthenticated = value);
    public Task<string> EncryptAsync(SecureString text, string pubCert) => throw new NotSupportedException();
    public Task<string> SignAsync(Response response) => throw new NotSupportedException();
    public Task<string> EncryptPasswordAsync(SecureString plainPassword) => throw new NotSupportedException();
    public Task<SecureString> DecryptPasswordAsync(string encryptedPassword) => throw new NotSupportedException();
}

/// <summary>
/// Show stores the view model before raising ContentViewModelChanged. Both NavigateTo overloads do
/// nothing, so navigation requested by a view model leaves ContentViewModel unchanged.
/// </summary>
internal sealed class Navigator : IViewModelNavigator
{
    public event EventHandler<IBindableBase>? ContentViewModelChanged;
    public IBindableBase? ContentViewModel { get; private set; }
    public void Show(IBindableBase viewModel) => ContentViewModelChanged?.Invoke(this, ContentViewModel = viewModel);
    public void NavigateTo<T>() where T : IBindableBase { }
    public void NavigateTo<T>(params object[] parameter) where T : INavigatorAwareViewModelBase { }
}

/// <summary>
/// Tests fill TransactionEntities by id. Respond and update report TmsApiError.None without
/// touching the dictionary.
/// </summary>
internal sealed class Transactions : ITransactionsService
{
    public event EventHandler<string>? TransactionEntityAdded { add { } remove { } }
    public event EventHandler<string>? TransactionEntityRemoved { add { } remove { } }
    public event EventHandler<string>? TransactionEntityExpired { add { } remove { } }
    public event EventHandler<string>? TransactionEntityPosted { add { } remove { } }
    public IDictionary<string, TransactionEntity> TransactionEntities { get; } = new Dictionary<string, TransactionEntity>();
    public Task<TmsApiError> RespondTransactionAsync(string transactionId, SecureString responseOrPassword) => Task.FromResult(TmsApiError.None);
    public Task<TmsApiError> UpdateTransactionsAsync() => Task.FromResult(TmsApiError.None);
}

/// <summary>
/// GetEncryptedPasswordAsync returns Stored for any id. Saves counts SavePasswordAsync calls, so a
/// test can tell whether a password was written.
/// </summary>
internal sealed class EbicsPasswords : IEbicsPasswordService
{
    public string Stored { get; set; } = string.Empty;
    public int Saves { get; private set; }
    public Task<string> GetEncryptedPasswordAsync(string ebicsId) => Task.FromResult(Stored);
    public Task<SecureString> DecryptPasswordAsync(string encryptedPassword) => throw new NotSupportedException();
    public Task SavePasswordAsync(string ebicsId, string ebicsName, SecureString password) { Saves++; return Task.CompletedTask; }
    public void Dispose() { }
}

internal sealed class UserSettings : IUserSettingsService
{
    public int Saves { get; private set; }
    /// <summary>
    /// One instance for the fake's lifetime, so tests read back what the view model wrote into it.
    /// </summary>
    public SecureProxySettings ProxySettings { get; } = new();
    public LoggingSettings LoggingSettings { get; } = new();
    /// <summary>
    /// Fully qualified because, inside Security.Tests, the bare name SmartCard binds to the
    /// Security.Tests.SmartCard namespace before any using directive is consulted.
    /// </summary>
    public ConcurrentDictionary<string, Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos.SmartCard> SmartCards { get; } = new();
    public Task LoadAsync() => Task.CompletedTask;
    public Task SaveAsync() { Saves++; return Task.CompletedTask; }
}

internal sealed class AppSettings : IAppSettingsService
{
    public string LogFileDirectory => string.Empty;
    /// <summary>
    /// Reads the version resource of the test assembly's own file.
    /// </summary>
    public FileVersionInfo FileVersionInfo => FileVersionInfo.GetVersionInfo(typeof(AppSettings).Assembly.Location);
    public void Dispose() { }
}
