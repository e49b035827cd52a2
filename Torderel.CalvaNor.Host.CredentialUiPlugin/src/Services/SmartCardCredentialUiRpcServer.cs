/*
 * Serves the JSON-RPC calls by forwarding each to the session manager, passing this instance as
 * the owner. Credentials are returned as byte arrays protected with current-user data protection,
 * encoded in a chosen code page. Begin records the wait list and the code page, and Retry reuses
 * both. End and Dispose release the session through the manager.
 */
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

using Torderel.CalvaNor.CredentialUi.Contract;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.CalvaNor.Host.CredentialUiPlugin.Contract;

using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.Host.CredentialUiPlugin.Services;

#pragma warning disable S2931 // Classes with "IDisposable" members should implement "IDisposable"
[Obfuscation(Exclude = true)]
public class SmartCardCredentialUiRpcServer : ISmartCardCredentialUiRpcServer
#pragma warning restore S2931 // Classes with "IDisposable" members should implement "IDisposable"
{
    private readonly ILogger<SmartCardCredentialUiRpcServer> _logger;
    private readonly ISmartCardCredentialUiSessionManager _manager;
    private bool _disposedValue;
    private static int _counter;
    /// <summary>
    /// Wait list from the last Begin's arguments, passed on to the manager's Retry.
    /// </summary>
    private string[] _currentWaitActions;
    /// <summary>
    /// Code page chosen by Begin. Retry reuses it so that PINs from both calls are encoded alike.
    /// </summary>
    private uint? _inputCodePage;

    public SmartCardCredentialUiRpcServer(
        ILogger<SmartCardCredentialUiRpcServer> logger,
        ISmartCardCredentialUiSessionManager manager)
    {
        _logger = logger;
        _manager = manager;
        _logger.LogInformation("constructor");
        _counter = 0;
        _currentWaitActions = [];
    }

    /// <summary>
    /// Yields the same owner tag that the session manager logs, since both take it from this
    /// instance's GetHashCode.
    /// </summary>
    private string Hash() => GetHashCode().ToString();

    public async Task<object> Begin(SmartCardAction action, SmartCardActionArgs? args = default)
    {
        _counter++;
        _logger.LogInformation("#{owner} Begin {n} action {state}", Hash(), _counter, Enum.GetName(typeof(SmartCardAction), action));
        _currentWaitActions = args?.WaitForActions;
        // If another instance holds the session, the manager returns BringToFront or
        // User_SC_Cancel with null pins, puk and text.
        var (exitAction, pins, puk, transactionText, resultCodePage) = await _manager.Begin(this, action, args);

        if (exitAction != null)
        {
            _logger.LogInformation("#{owner} Begin {n} exitAction {state}", Hash(), _counter, Enum.GetName(typeof(SmartCardAction), exitAction));
        }

        // The client's code page wins, then the one the UI returned, then the system default. For
        // example, with args null and a UI result of 1252, the code page is 1252.
        _inputCodePage = args?.PinEncodingCodePage ?? resultCodePage ?? (uint)Encoding.Default.CodePage;
        // Registering this provider lets GetEncoding resolve legacy code pages, which .NET Core
        // does not include by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = Encoding.GetEncoding((int)_inputCodePage.Value);

        // Pins and Puk are null when the UI returned none. ResultCodePage tells the client which
        // encoding to apply after unprotecting them.
        return new
        {
            ExitAction = exitAction?.ToString(),
            Pins = pins?.ToProtectedBytes(DataProtectionScope.CurrentUser, encoding: encoding),
            Puk = puk?.ToProtectedBytes(DataProtectionScope.CurrentUser, encoding: encoding),
            TransactionText = transactionText,
            ResultCodePage = _inputCodePage,
        };
    }

    public async Task<object> Retry(SmartCardError error)
    {
        _logger.LogInformation("#{owner} Retry {n}", Hash(), _counter);
        // The code page from the retry result is discarded, so the encoding chosen by Begin stays
        // in force.
        var (exitAction, pins, puk, transactionText, _) = await _manager.Retry(this, error, _currentWaitActions);
        // When Begin has not set a code page, the system default is stored here for later calls.
        var encoding = Encoding.GetEncoding((int)(_inputCodePage ??= (uint)Encoding.Default.CodePage));

        return new
        {
            ExitAction = exitAction?.ToString(),
            Pins = pins?.ToProtectedBytes(DataProtectionScope.CurrentUser, encoding: encoding),
            Puk = puk?.ToProtectedBytes(DataProtectionScope.CurrentUser, encoding: encoding),
            TransactionText = transactionText,
            ResultCodePage = _inputCodePage,
        };
    }

    /// <summary>
    /// Returns 0 whether or not the manager closed the session; the manager refuses to close it for
    /// a non-owner.
    /// </summary>
    public int End()
    {
        _logger.LogInformation("#{owner} End {n}", Hash(), _counter);
        _manager.End(this);
        return 0;
    }

    /// <summary>
    /// _disposedValue makes repeated Dispose calls end the session only once.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                _ = End();
            }

            _disposedValue = true;
        }
    }

    /// <summary>
    /// We can never finish smart card screen session, based on the current non deterministic design. There are asynchron calls
    /// for showui (like external pin) which never return without pin enterance, meanwhile a pin locked or other error occurs.
    /// In such case, the td native code sends a cardterminal disconnect command afterwards and ends the session by calling <see cref="End"/>
    /// </summary>
    public void Dispose()
    {
        _logger.LogInformation("#{owner} Disposing", Hash());
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
