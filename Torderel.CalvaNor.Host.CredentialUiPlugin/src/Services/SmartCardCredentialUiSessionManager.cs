/*
 * Grants the smart card credential UI to one owner object at a time. The first owner to call Begin
 * gets a UI from the service provider, and callers with other owners get an immediate answer
 * without the UI. Such a caller gets User_SC_Cancel, or, when the running action is in its wait
 * list, blocks until the session closes and then gets BringToFront. A lock guards ownership
 * changes, and a reset event signals the end of a session. A semaphore rejects an overlapping
 * Begin or Retry instead of queueing it.
 */
using System.Security;
using System.Threading;

using Torderel.CalvaNor.CredentialUi.Contract;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.CalvaNor.Host.CredentialUiPlugin.Contract;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.Host.CredentialUiPlugin.Services;

public class SmartCardCredentialUiSessionManager(
    IServiceProvider services,
    ILogger<SmartCardCredentialUiSessionManager> logger)
    : ISmartCardCredentialUiSessionManager, IDisposable
{
    private IServiceProvider _services = services;
    private ILogger<SmartCardCredentialUiSessionManager> _logger = logger;
    /// <summary>
    /// This static lock is never taken.
    /// </summary>
    private static readonly object AtomicEndLock = new();
    /// <summary>
    /// Resolved from the service provider each time a session opens, and ended and disposed when
    /// the session closes.
    /// </summary>
    private ISmartCardCredentialUi? _scUi;
    /// <summary>
    /// Action of the most recent owner's Begin, compared against the wait lists of blocked callers.
    /// It is not cleared when a session closes.
    /// </summary>
    private SmartCardAction? _lastAction;
    /// <summary>
    /// Null means no session is open. It is changed only while holding _atomicOperationLock.
    /// </summary>
    private object? CurrentOwner { get; set; }
    /// <summary>
    /// Reset when a session opens and set when it closes. Callers whose wait list matches the
    /// running action block on it.
    /// </summary>
    private readonly ManualResetEventSlim _sessionFinished = new(false);
    private readonly object _atomicOperationLock = new();
    /// <summary>
    /// Has a single permit and is taken with a zero timeout, so an overlapping Begin or Retry
    /// throws instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Names that don't parse as SmartCardAction are dropped. A null list yields an empty one, so
    /// the caller gets cancel rather than waiting.
    /// </summary>
    private static IEnumerable<SmartCardAction> ParseAsEnums(string[]? values = null)
    {
        var list = new List<SmartCardAction>();

        if (values is null)
        {
            return list;
        }

        foreach (var item in values)
        {
            if (Enum.TryParse<SmartCardAction>(item, out var action))
            {
                list.Add(action);
            }
        }

        return list;
    }

    /// <summary>
    /// For example, if A opens a session it gets true, and calling again returns true without
    /// resolving a new UI. B then gets false until A closes.
    /// </summary>
    public bool TryOpenSession(object owner)
    {
        lock (_atomicOperationLock)
        {
            if (CurrentOwner is null)
            {
                SetCurrentOwner(owner);
            }

            var success = CurrentOwner!.Equals(owner);
            _logger.LogInformation("#{owner} TryOpenSession {result}", owner.GetHashCode().ToString(), success ? "successful" : "failed");
            return success;
        }
    }

    private bool IsSessionOwner(object owner)
    {
        return CurrentOwner is not null && CurrentOwner.Equals(owner);
    }

    /// <summary>
    /// Only the owner can close the session. The UI is ended and disposed, and ownership is cleared
    /// inside the lock.
    /// </summary>
    public bool TryCloseSession(object owner)
    {
        lock (_atomicOperationLock)
        {
            if (!IsSessionOwner(owner))
            {
                return false;
            }

            _logger.LogInformation("#{owner} TryCloseSession successful", owner.GetHashCode().ToString());
            _scUi?.End();
            (_scUi as IDisposable)?.Dispose();
            CurrentOwner = null;
        }

        // Releases every thread blocked in WaitForOtherOperationInProgress. The event stays set
        // until the next session opens.
        _sessionFinished.Set();
        return true;
    }


    /// <summary>
    /// Blocks the calling thread synchronously until the owner closes the session.
    /// </summary>
    private void WaitForOtherOperationInProgress(object owner)
    {
        var currentOwnerHash = CurrentOwner?.GetHashCode().ToString();
        var ownerHash = owner.GetHashCode().ToString();
        _logger.LogInformation("#{owner} waiting for #{id}", ownerHash, currentOwnerHash);
        // This must run first because Wait does not return until the session closes, so the
        // owner's dialog is raised while the caller waits.
        _scUi?.BringToFront(); // should come before WaitOne();

        _sessionFinished.Wait();

        _logger.LogInformation("#{owner} waiting for #{id} finished. result: {action}", ownerHash, currentOwnerHash, Enum.GetName(typeof(SmartCardAction), _lastAction));
    }

    /// <summary>
    /// The result never carries credentials. If the running action's name is in waitForActions, the
    /// caller waits and gets BringToFront; otherwise it gets User_SC_Cancel at once.
    /// </summary>
    private Task<(SmartCardAction? exitAction, SecureString? pins, SecureString? puk, string? transactionText, uint? codepage)> GetResultForRunningOperation(object owner, string[]? waitForActions = null)
    {
        var actionInProgress = _lastAction;
        if (actionInProgress.HasValue)
        {
            _logger.LogInformation("GetResultForRunningOperation {action}", Enum.GetName(typeof(SmartCardAction), actionInProgress));
        }

        // When no action has run, _lastAction is null and the lifted comparison is false for every
        // entry, so the caller does not wait.
        var shouldWait = ParseAsEnums(waitForActions)
            .Any((a) => a == actionInProgress);

        SmartCardAction code;
        if (shouldWait)
        {
            WaitForOtherOperationInProgress(owner);
            code = SmartCardAction.BringToFront;
        }
        else
        {
            code = SmartCardAction.User_SC_Cancel;
        }

        return Task.FromResult<(SmartCardAction? exitAction, SecureString? pins, SecureString? puk, string? transactionText, uint? codepage)>((code, null, null, null, null));
    }

    /// <summary>
    /// Only called under _atomicOperationLock from TryOpenSession. Resetting the event makes later
    /// waiters block until this session closes.
    /// </summary>
    private void SetCurrentOwner(object owner)
    {
        CurrentOwner = owner;
        _scUi = _services.GetRequiredService<ISmartCardCredentialUi>();
        _sessionFinished.Reset();
    }

    /// <summary>
    /// An owner that fails to open the session gets the non-owner answer. The owner runs the action
    /// under the semaphore. The session stays open after the action returns, until End.
    /// </summary>
    public async Task<(SmartCardAction? exitAction, SecureString? pins, SecureString? puk, string? transactionText, uint? codepage)> Begin(object owner, SmartCardAction action, SmartCardActionArgs? args = default)
    {
        var lockTaken = false;

        try
        {
            _logger.LogInformation("#{owner} t({threadId}) Begin", owner.GetHashCode().ToString(), GetCurrentThreadId());
            if (!TryOpenSession(owner))
            {
                return await GetResultForRunningOperation(owner, args?.WaitForActions);
            }

            // A zero timeout means a second Begin or Retry that is still running in the same
            // session makes this call throw.
            lockTaken = await _semaphore.WaitAsync(TimeSpan.Zero);

            if (lockTaken)
            {
                _lastAction = action;
                var allowShowUi = !action.IsExternalPinAction();

                // The semaphore is released in finally after the UI returns, so the owner can call
                // Retry next.
                return await _scUi!.Begin(action, args, allowShowUi);
            }
            else
            {
                throw new InvalidOperationException("cannot call Begin with ongoing operation in another thread");
            }
        }
        finally
        {
            if (lockTaken)
            {
                _ = _semaphore.Release();
            }
        }
    }

    /// <summary>
    /// Unlike Begin, a caller that does not own the session throws instead of receiving a cancel
    /// result.
    /// </summary>
    public async Task<(SmartCardAction? exitAction, SecureString? pins, SecureString? puk, string? transactionText, uint? codepage)> Retry(object owner, SmartCardError error, string[]? waitForActions = null)
    {
        var lockTaken = false;

        try
        {
            _logger.LogInformation("#{owner} Retry", owner.GetHashCode().ToString());

            // The owner check and the UI of that session are taken under the lock, so a session
            // opened meanwhile by another owner does not lend its UI.
            ISmartCardCredentialUi? scUi;
            lock (_atomicOperationLock)
            {
                if (!IsSessionOwner(owner))
                {
                    throw new InvalidOperationException("cannot call Retry without being the session owner.");
                }

                scUi = _scUi;
            }

            lockTaken = await _semaphore.WaitAsync(TimeSpan.Zero);
            if (lockTaken)
            {
                // Checked against the last Begin's action. When no action is recorded, the UI may
                // be shown.
                var allowShowUi = !_lastAction.HasValue || !_lastAction.Value.IsExternalAction();
                return await scUi!.Retry(error, allowShowUi);
            }
            else
            {
                throw new InvalidOperationException("cannot call Retry with ongoing operation in another thread");
            }
        }
        finally
        {
            if (lockTaken)
            {
                _ = _semaphore.Release();
            }
        }
    }

    private static int GetCurrentThreadId()
    {
        return Thread.CurrentThread.ManagedThreadId;
    }

    /// <summary>
    /// Returns false and changes nothing when the caller is not the owner.
    /// </summary>
    public bool End(object owner)
    {
        _logger.LogInformation("#{owner} t({threadId}) End", owner.GetHashCode().ToString(), GetCurrentThreadId());
        return TryCloseSession(owner);
    }

    /// <summary>
    /// Disposes the current UI without calling its End. The owner and the event are left as they
    /// are.
    /// </summary>
    public void Dispose()
    {
        (_scUi as IDisposable)?.Dispose();
        _scUi = null;
    }
}
