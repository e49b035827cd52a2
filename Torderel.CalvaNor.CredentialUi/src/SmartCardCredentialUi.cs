/*
 * Runs a smart-card PIN dialog as a state machine over SmartCardAction values. Begin shows the
 * dialog in a chosen state and, if asked, waits until the user confirms or gives up, then returns
 * the entered secrets together with the input language. Each state maps to a CredentialUiConfig
 * built from localized string resources, and EnterState swaps that config into the single dialog.
 * Dialog events either move to another state or complete a TaskCompletionSource awaited by
 * WaitForActionResult, so only one wait may be pending at a time. Retry shows a card error on the
 * open dialog and waits again; End closes it, with a semaphore serializing show and close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Torderel.CalvaNor.CredentialUi.Contract;
using Torderel.CalvaNor.Foundation;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.CalvaNor.Info;
using Torderel.CalvaNor.Ui.Styles.Common;

using Microsoft.Extensions.Logging;

using ApplicationInfo = Torderel.CalvaNor.CredentialUi.Contract.ApplicationInfo;
using Localization = Torderel.CalvaNor.Info.Localization;

namespace Torderel.CalvaNor.CredentialUi;

/// <summary>
/// Implements the caller-facing contract; one instance reuses a single dialog object until that
/// dialog is closed, after which the next show builds a new one.
/// </summary>
public class SmartCardCredentialUi : ISmartCardCredentialUi, IDisposable
{
    private readonly ILogger _logger;

    /// <summary>
    /// Key of the first secure field; depending on the state it holds the current PIN, the PUK or
    /// the transport PIN, and card errors are attached to it.
    /// </summary>
    const string InputIdCurrentPin = "CurrentPin";

    /// <summary>
    /// Key of the new-PIN field; WaitForUserAction returns its value as the new PIN.
    /// </summary>
    const string InputIdNewPin1 = "NewPin1";

    /// <summary>
    /// Key of the repeat field; it is only compared against the new PIN and is never returned.
    /// </summary>
    const string InputIdNewPin2 = "NewPin2";

    /// <summary>
    /// Replaced by ShowDialog whenever the previous dialog was closed, so handlers must always go
    /// through this field rather than keep a reference.
    /// </summary>
    private CredentialUiDialog _dialog;

    /// <summary>
    /// Routes clicked link targets: https and explorer targets go to the default delegates, and the
    /// custom PIN-change scheme goes to the handler registered in the constructor.
    /// </summary>
    private readonly UriLauncher _uriLauncher;

    /// <summary>
    /// Loaded once in the constructor; every Tr lookup reads from it, so it must exist before any
    /// config is built.
    /// </summary>
    private readonly ResourceDictionary _stringResources;
    private readonly SmartCardErrorTextResolver _errorTextResolver;

    // ReSharper disable once InconsistentNaming
    private static readonly Uri ActionUriPinChange = new("SmartCard://PinChange");

    /// <summary>
    /// Current dialog state; it decides what the action button does and which values
    /// WaitForUserAction returns.
    /// </summary>
    private SmartCardAction _state;

    /// <summary>
    /// Non-null only when a state was entered with a return target, as when the PIN-change link is
    /// used; Cancel and ViewClosing then go back instead of ending the wait.
    /// </summary>
    private SmartCardAction? _statePrevious;

    /// <summary>
    /// Non-null only while WaitForActionResult is awaiting; SignalActionResult completes it.
    /// </summary>
    private TaskCompletionSource<bool> _actionExecution;

    /// <summary>
    /// Process entries from the latest Begin arguments; may be null, which the diagnostic handler
    /// treats like an empty list.
    /// </summary>
    private List<ApplicationInfo> ApplicationInfo { get; set; }

    private static bool WhiteLabeled => InstallationInfo.Whitelabeled;

    /// <summary>
    /// Taken from the Begin arguments (false when absent) and read by the external-state configs to
    /// decide whether a cancel button is offered.
    /// </summary>
    private bool ExternallyCancelable { get; set; }

    /// <summary>
    /// Starts true so the first ShowDialog builds a fresh dialog; Retry refuses to run while it is
    /// true.
    /// </summary>
    private bool _dialogClosed = true;
    private bool _disposedValue;

    /// <summary>
    /// Single-slot gate so that showing and closing the dialog never overlap.
    /// </summary>
    private readonly SemaphoreSlim _dialogShowCloseSemaphore = new(1, 1);

    /// <summary>
    /// The string resources must load first because every config builder calls Tr; at this point
    /// RemainingAttempts is still null, so the initial PIN-entry config carries no last-attempt
    /// warning.
    /// </summary>
    public SmartCardCredentialUi(ILogger<SmartCardCredentialUi> logger) 
    {
        _logger = logger;
        _stringResources = LoadLocalizedStrings();
        _errorTextResolver = new SmartCardErrorTextResolver(_stringResources);

        _state = SmartCardAction.PinEnter;
        _dialog = SetupDialog(GetPinEnterConfig());

        _uriLauncher = new UriLauncher()
            .Add(new DefaultHttpsLaunchDelegate())
            .Add(new DefaultExploreLaunchDelegate());

        // Registered separately so that the PIN-change link can switch state inside this dialog
        // instead of launching anything external.
        _uriLauncher.Add(ActionUriPinChange.Scheme, uri =>
        {
            // Only the exact PIN-change URI reacts; it enters PinChange with the current state
            // recorded as the return target, so Cancel or closing goes back there.
            if (uri.Equals(ActionUriPinChange))
                EnterState(SmartCardAction.PinChange, _state);
        });

        _logger.LogInformation("Constructor");
    }

    /// <summary>
    /// Every dialog, including the ones rebuilt by ShowDialog, gets the same six handlers attached
    /// here; the config passed in is replaced later by EnterState.
    /// </summary>
    private CredentialUiDialog SetupDialog(CredentialUiConfig config)
    {
        // Only one config for the dialog
        var dialog = new CredentialUiDialog(_logger, config);
        dialog.LinkClicked += Dialog_LinkClicked;
        dialog.ActionButtonClicked += Dialog_ActionButtonClicked;
        dialog.CancelButtonClicked += Dialog_CancelButtonClicked;
        dialog.ViewClosing += Dialog_ViewClosing;
        dialog.ViewClosed += Dialog_ViewClosed;
        dialog.DiagnosticInfo += Dialog_OnDiagnosticInfo;
        return dialog;
    }

    /// <summary>
    /// Only German installations are supported; any other localization throws
    /// NotSupportedException, which escapes the constructor.
    /// </summary>
    private static ResourceDictionary LoadLocalizedStrings()
    {
        Uri source;
        if (InstallationInfo.Localization == Localization.DE_DE)
        {
            // The siteoforigin pack URI resolves relative to the application's launch folder, so
            // the resource file must be deployed under a de subfolder there.
            source = new Uri("pack://siteoforigin:,,,/de/CredentialUiStringResources.xaml", UriKind.RelativeOrAbsolute);
        }
        else
        {
            throw new NotSupportedException();
        }

        return new ResourceDictionary { Source = source };
    }

    /// <summary>
    /// Does nothing when no wait is pending, so clicks or closes outside a Begin/Retry wait are
    /// ignored.
    /// </summary>
    private void SignalActionResult(bool success)
    {
        _actionExecution?.SetResult(success);
    }

    /// <summary>
    /// Each call creates a fresh completion source and clears it after it completes, so the next
    /// call can wait again.
    /// </summary>
    private async Task<bool> WaitForActionResult()
    {
        if (_actionExecution != null)
            // Disallow parallel execution of dialog actions (async void event handlers, TCS exceptions...)
            throw new InvalidOperationException("Another Operation is being executed");
        // The field is set before awaiting, so the dialog handlers that fire while the user
        // interacts can complete it.
        _actionExecution= new TaskCompletionSource<bool>();
        var result = await _actionExecution.Task;
        _actionExecution = null;
        return result;
    }

    /// <summary>
    /// Handles only a PinChange entered with a return target: the dialog switches back to that
    /// state and true is returned; in every other state it returns false.
    /// </summary>
    private bool Dialog_ViewClosing()
    {
        if (_state != SmartCardAction.PinChange || !_statePrevious.HasValue)
            return false;
        EnterState(_statePrevious.Value);
        return true;

    }

    /// <summary>
    /// Closing the dialog after an epilogue or the blocked notice counts as acknowledgement and
    /// signals true; closing any input or prologue screen signals false, which makes
    /// WaitForUserAction return all nulls.
    /// </summary>
    private void Dialog_ViewClosed(object sender, EventArgs e)
    {
        _logger.LogInformation(nameof(Dialog_ViewClosed) + " {state}", Enum.GetName(typeof(SmartCardAction), _state));
        switch (_state)
        {
            case SmartCardAction.PinChangeEpilogue:
            case SmartCardAction.InitializePinEpilogue:
            case SmartCardAction.UnblockPinEpilogue:
            case SmartCardAction.SmartCardBlockedNotice:
                SignalActionResult(success: true);
                break;

            default:
                SignalActionResult(success: false);
                break;
        }
    }

    /// <summary>
    /// Reset by every EnterState, so a new config receives the process links once again when the
    /// dialog next raises DiagnosticInfo.
    /// </summary>
    private bool _diagnosticLinkAdded;

    /// <summary>
    /// Adds one link per process entry, with the file location as the link target, so clicking a
    /// link goes through Dialog_LinkClicked to the launcher.
    /// </summary>
    private void Dialog_OnDiagnosticInfo(object sender, EventArgs e)
    {
        // Beim Wechsel der Dialogs wegen Abhol-PIN kann es vorkommen, dass der Dialog neu angezeigt wird und damit dieses Event erneut ausgelöst wird. Dann fallen in diesem
        // Code bereits hinzugefügte Links erneut an, was bisher z.B. zum doppelten Anzeigen und nicht klickbaren Link geführt hat.
        if (_diagnosticLinkAdded)
            return;
        _diagnosticLinkAdded = true;

        // With no entries, a single placeholder link with an empty target is added instead.
        if (ApplicationInfo == null || ApplicationInfo.Count == 0) // Null kann laut G4SMA-2939 vorkommen
            // ReSharper disable once StringLiteralTypo
            _dialog.AddLink(new LinkConfig("[Keine Prozess-Informationen verfügbar]", string.Empty) { ToolTip = "Keine Pfad-Informationen verfügbar" });
        else
            foreach (var (pid, name, fileLocation) in ApplicationInfo)
            {
                // For example, an entry with pid 42 and name "tool" produces the text "[42 -
                // tool]".
                var text = $"[{pid} - {name}]";
                var toolTip = "Öffne Pfad der Anwendung \"" + name + "\" im Explorer:\n" + fileLocation;
                _dialog.AddLink(new LinkConfig(text, fileLocation) { ToolTip = toolTip });
            }
    }


    /// <summary>
    /// Callers that pass no previous state clear any return target, so a later Cancel ends the wait
    /// with false instead of going back.
    /// </summary>
    private void EnterState(SmartCardAction state, SmartCardAction? previousState = null)
    {
        // Set before the config is built because GetPinChangeConfig reads it to choose between a
        // Back and a Cancel label.
        _statePrevious = previousState;

        CredentialUiConfig config;

        switch (state)
        {
            case SmartCardAction.PinEnter:
                config = GetPinEnterConfig();
                break;
            case SmartCardAction.PinChange:
                config = GetPinChangeConfig();
                break;
            case SmartCardAction.PinChangeEpilogue:
                config = GetPinChangeEpilogueConfig();
                break;
            case SmartCardAction.InitializePinPrologue:
                config = GetInitializePinPrologueConfig();
                break;
            case SmartCardAction.InitializePin:
                config = GetInitializePinConfig();
                break;
            case SmartCardAction.InitializePinEpilogue:
                config = GetInitializePinEpilogueConfig();
                break;
            case SmartCardAction.UnblockPinPrologue:
                config = GetUnblockPinPrologueConfig();
                break;
            case SmartCardAction.UnblockPin:
                config = GetUnblockPinConfig();
                break;
            case SmartCardAction.UnblockPinEpilogue:
                config = GetUnblockPinEpilogueConfig();
                break;
            case SmartCardAction.PinEnterExternally:
                config = GetPinEnterExternallyConfig();
                break;
            case SmartCardAction.PinChangeExternally:
                config = GetPinChangeExternallyConfig();
                break;
            case SmartCardAction.InitializePinExternally:
                config = GetInitializePinExternallyConfig();
                break;
            case SmartCardAction.InitializePinExternallyPrologue:
                config = GetInitializePinExternallyPrologueConfig();
                break;
            case SmartCardAction.UnblockPinExternally:
                config = GetUnblockPinExternallyConfig();
                break;
            case SmartCardAction.UnblockPinExternallyPrologue:
                config = GetUnblockPinExternallyPrologueConfig();
                break;
            case SmartCardAction.SmartCardBlockedNotice:
                config = GetSmartCardBlockedNoticeConfig();
                break;
            case SmartCardAction.UnblockSystemPin:
                config = GetUnblockSystemPinConfig();
                break;
            // An unknown state throws before the dialog or _state is touched, although the return
            // target has already been overwritten.
            default: throw new ArgumentOutOfRangeException(nameof(state), state, null);
        }

        // The config is swapped first and _state updated afterwards; the diagnostic flag is
        // cleared so the new view can receive its process links.
        _dialog.UpdateConfig(config);
        _state = state;
        _diagnosticLinkAdded = false;
    }

    /// <summary>
    /// Input states validate their fields and signal success only when nothing fails; prologues
    /// move to their input state without signalling; epilogues and the blocked notice confirm with
    /// true.
    /// </summary>
    private void Dialog_ActionButtonClicked(object sender, EventArgs e)
    {
        _logger.LogInformation(nameof(Dialog_ActionButtonClicked) + " {state}", Enum.GetName(typeof(SmartCardAction), _state));

        switch (_state)
        {
            case SmartCardAction.PinEnter: 
                ExecutePinEnter();
                break;

            case SmartCardAction.InitializePin: 
                ExecuteInitializePin();
                break;

            case SmartCardAction.InitializePinEpilogue:
                // Confirming an epilogue ends the wait with true; WaitForUserAction then returns
                // the epilogue state with null secrets.
                SignalActionResult(true);
                break;

            case SmartCardAction.PinChange: 
                ExecutePinChange();
                break;

            case SmartCardAction.PinChangeEpilogue:
                SignalActionResult(true);
                break;

            case SmartCardAction.UnblockPin: 
                ExecuteUnblockPin();
                break;

            case SmartCardAction.UnblockPinEpilogue:
                SignalActionResult(true);
                break;

            // The wait stays pending, and the caller is answered only once the following input
            // screen is confirmed or abandoned.
            case SmartCardAction.InitializePinPrologue: 
                EnterState(SmartCardAction.InitializePin);
                break;

            case SmartCardAction.UnblockPinPrologue: 
                EnterState(SmartCardAction.UnblockPin);
                break;

            // The state changes before signalling, so WaitForUserAction reports the external state
            // and the caller can start the external operation.
            case SmartCardAction.InitializePinExternallyPrologue:
                EnterState(SmartCardAction.InitializePinExternally);
                SignalActionResult(true);
                break;

            case SmartCardAction.UnblockPinExternallyPrologue:
                EnterState(SmartCardAction.UnblockPinExternally);
                SignalActionResult(true);
                break;

            case SmartCardAction.UnblockSystemPin:
                ExecuteUnblockSystemPin();
                break;

            case SmartCardAction.SmartCardBlockedNotice:
                SignalActionResult(true);
                break;

            default:
                // States without a case here, including the external ones whose configs have no
                // action label, end up at this throw.
                throw new ArgumentOutOfRangeException(nameof(_state), $"Unexpected state value {_state}");
        }
    }

    /// <summary>
    /// With a return target, the dialog goes back to it (for example, a PinChange opened from the
    /// PIN-entry link returns to PinEnter); otherwise the wait ends with false.
    /// </summary>
    private void Dialog_CancelButtonClicked(object sender, EventArgs e)
    {
        _logger.LogInformation(nameof(Dialog_CancelButtonClicked));
        if (_statePrevious.HasValue)
            EnterState(_statePrevious.Value);
        else
            SignalActionResult(false);
    }

    /// <summary>
    /// Any collected error is shown on its field while the wait stays pending so the user can
    /// correct the input; only an empty list signals success.
    /// </summary>
    private void CheckErrors(params IEnumerable<Tuple<string, ErrorObject>>[] errors)
    {
        // For example, sequences with one and two errors become a three-item list in the order
        // they were passed.
        var errorList = ConcatToList(errors);
        if (errorList.Count > 0)
            _dialog.SetInputErrors(errorList);
        else
            SignalActionResult(true);
    }

    /// <summary>
    /// Concatenates the sequences left to right into a single list; with no sequences the result is
    /// an empty list.
    /// </summary>
    private static List<T> ConcatToList<T>(params IEnumerable<T>[] items)
    {
        return items.Aggregate(new List<T>(), (x, y) => x.Concat(y).ToList());
    }

    private void ExecutePinEnter()
    {
        // Only the current PIN's length is checked here; whether it is correct is decided by the
        // caller, which reports a mismatch back through Retry.
        var errors = PreValidatePin();
        CheckErrors(errors);
    }

    private void ExecuteUnblockPin()
    {
        var errors = PreValidatePuk();
        // Each validator runs immediately when its result is passed to Concat, so the field errors
        // are cleared in this order before the combined list is shown.
        errors = errors.Concat(PreValidateNewPinNotIdentical(SmartCardAction.UnblockPin));
        errors = errors.Concat(PreValidateNewPins());
        CheckErrors(errors);
    }

    /// <summary>
    /// Unlocking the system PIN needs only the PUK, so no new-PIN checks run and WaitForUserAction
    /// returns no new PIN.
    /// </summary>
    private void ExecuteUnblockSystemPin()
    {
        var errors = PreValidatePuk();
        CheckErrors(errors);
    }

    private void ExecutePinChange()
    {
        var errors = PreValidatePin();
        errors = errors.Concat(PreValidateNewPinNotIdentical(SmartCardAction.PinChange));
        errors = errors.Concat(PreValidateNewPins());
        CheckErrors(errors);
    }

    private void ExecuteInitializePin()
    {
        // The first field holds the transport PIN here, so its exact-length rule replaces the PIN
        // length range.
        var errors = PreValidateTransportPin();
        errors = errors.Concat(PreValidateNewPinNotIdentical(SmartCardAction.InitializePin));
        errors = errors.Concat(PreValidateNewPins());
        CheckErrors(errors);
    }

    /// <summary>
    /// Clears the field's previous error, then accepts lengths from PinLenMin to PinLenMax
    /// inclusive; an empty field counts as too short.
    /// </summary>
    private IEnumerable<Tuple<string, ErrorObject>> PreValidatePin()
    {
        _logger.LogInformation(nameof(PreValidatePin));
        _dialog.ClearInputError(InputIdCurrentPin);
        var pin = _dialog.SecureInput[InputIdCurrentPin];
        var errors = new List<Tuple<string, ErrorObject>>();
        switch (pin.Length)
        {
            case < SmartCardPinConstants.PinLenMin:
                // Both bounds are passed as format arguments so the message can state the allowed
                // range.
                errors.Add(new Tuple<string, ErrorObject>(InputIdCurrentPin, E(Tr("ErrorPinChangeTooShort", SmartCardPinConstants.PinLenMin, SmartCardPinConstants.PinLenMax))));
                break;
            case > SmartCardPinConstants.PinLenMax:
                errors.Add(new Tuple<string, ErrorObject>(InputIdCurrentPin, E(Tr("ErrorPinChangeTooLong", SmartCardPinConstants.PinLenMin, SmartCardPinConstants.PinLenMax))));
                break;
        }

        return errors;
    }

    /// <summary>
    /// The transport PIN must have exactly TransportPinLen characters; shorter and longer inputs
    /// get different messages.
    /// </summary>
    private IEnumerable<Tuple<string, ErrorObject>> PreValidateTransportPin()
    {
        _logger.LogInformation(nameof(PreValidateTransportPin));
        _dialog.ClearInputError(InputIdCurrentPin);
        var pinLength = _dialog.SecureInput[InputIdCurrentPin].Length;
        var errors = new List<Tuple<string, ErrorObject>>();
        switch (pinLength)
        {
            case < SmartCardPinConstants.TransportPinLen:
                errors.Add(new Tuple<string, ErrorObject>(InputIdCurrentPin, E(Tr("ErrorTransportPinTooShort", SmartCardPinConstants.TransportPinLen))));
                break;
            case > SmartCardPinConstants.TransportPinLen:
                errors.Add(new Tuple<string, ErrorObject>(InputIdCurrentPin, E(Tr("ErrorTransportPinTooLong", SmartCardPinConstants.TransportPinLen))));
                break;
        }

        return errors;
    }

    /// <summary>
    /// The PUK is read from the current-PIN field and must have exactly PukLen characters.
    /// </summary>
    private IEnumerable<Tuple<string, ErrorObject>> PreValidatePuk()
    {
        _logger.LogInformation(nameof(PreValidatePuk));
        _dialog.ClearInputError(InputIdCurrentPin);
        var pin = _dialog.SecureInput[InputIdCurrentPin];
        var errors = new List<Tuple<string, ErrorObject>>();
        switch (pin.Length)
        {
            case < SmartCardPinConstants.PukLen:
                errors.Add(new Tuple<string, ErrorObject>(InputIdCurrentPin, E(Tr("ErrorPukTooShort", SmartCardPinConstants.PukLen))));
                break;
            case > SmartCardPinConstants.PukLen:
                errors.Add(new Tuple<string, ErrorObject>(InputIdCurrentPin, E(Tr("ErrorPukTooLong", SmartCardPinConstants.PukLen))));
                break;
        }

        return errors;
    }
    /// <summary>
    /// Compares the secret in the first field with the new PIN; the message names what was reused
    /// (transport PIN, PUK or PIN), and any other action gets the PIN-change message.
    /// </summary>
    private IEnumerable<Tuple<string, ErrorObject>> PreValidateNewPinNotIdentical(SmartCardAction scAction)
    {
        _logger.LogInformation(nameof(PreValidateNewPinNotIdentical));
        _dialog.ClearInputError(InputIdNewPin1);
        var oldPin = _dialog.SecureInput[InputIdCurrentPin];
        var newPin = _dialog.SecureInput[InputIdNewPin1];
        var errors = new List<Tuple<string, ErrorObject>>();
        if (oldPin.IsEqualTo(newPin))
            switch (scAction)
            {
                case SmartCardAction.InitializePin:
                    errors.Add(new Tuple<string, ErrorObject>(InputIdNewPin1, E(Tr("ErrorTransportPinIdentical"))));
                    break;
                case SmartCardAction.UnblockPin:
                    errors.Add(new Tuple<string, ErrorObject>(InputIdNewPin1, E(Tr("ErrorPukIdentical"))));
                    break;
                case SmartCardAction.PinChange:
                default:
                    errors.Add(new Tuple<string, ErrorObject>(InputIdNewPin1, E(Tr("ErrorPinChangeIdentical"))));
                    break;
            }

        return errors;
    }

    /// <summary>
    /// Clears errors on both new-PIN fields, then checks the new PIN's length range and whether the
    /// repeat matches; both checks run independently, so a short and mismatched entry gets two
    /// errors.
    /// </summary>
    private IEnumerable<Tuple<string, ErrorObject>> PreValidateNewPins()
    {
        _logger.LogInformation(nameof(PreValidateNewPins));
        _dialog.ClearInputError(InputIdNewPin1);
        _dialog.ClearInputError(InputIdNewPin2);
        var newPin1 = _dialog.SecureInput[InputIdNewPin1];
        var newPin2 = _dialog.SecureInput[InputIdNewPin2];
        var errors = new List<Tuple<string, ErrorObject>>();
        switch (newPin1.Length)
        {
            case < SmartCardPinConstants.PinLenMin:
                errors.Add(new Tuple<string, ErrorObject>(InputIdNewPin1, E(Tr("ErrorPinChangeTooShort", SmartCardPinConstants.PinLenMin, SmartCardPinConstants.PinLenMax))));
                break;
            case > SmartCardPinConstants.PinLenMax:
                errors.Add(new Tuple<string, ErrorObject>(InputIdNewPin1, E(Tr("ErrorPinChangeTooLong", SmartCardPinConstants.PinLenMin, SmartCardPinConstants.PinLenMax))));
                break;
        }

        // For example, two entries of valid length that differ in their last digit produce only a
        // repeat error on the second field.
        if (!newPin1.IsEqualTo(newPin2))
            errors.Add(new Tuple<string, ErrorObject>(InputIdNewPin2, E(Tr("ErrorPinChangeRepeat"))));

        return errors;
    }

    /// <summary>
    /// Any exception from the launcher, including an unregistered scheme, results in a German
    /// message box instead of propagating into the dialog's event.
    /// </summary>
    private void Dialog_LinkClicked(object sender, string actionUri)
    {
        _logger.LogInformation(nameof(Dialog_LinkClicked) + " {url}", actionUri);
        try
        {
            _uriLauncher.Launch(actionUri);
        }
        catch (Exception)
        {
            MessageBox.Show(
                messageBoxText: "Ihr PC verfügt nicht über eine App, die diesen Link öffnen kann.",
                caption: "Link kann nicht geöffnet werden",
                button: MessageBoxButton.OK,
                icon: MessageBoxImage.Error);
        }
    }

    private static ErrorObject E(string msg) => new(msg);

    /// <summary>
    /// A missing key is logged and comes back as "!!! key", so the gap is visible in the UI; format
    /// placeholders are filled only when arguments are given.
    /// </summary>
    private string Tr(string strKey, params object[] args)
    {
        if (_stringResources[strKey] is not string stringResource)
        {
            _logger.LogError("String Resource {Key} not found", strKey);
            return $"!!! {strKey}";
        }

        // For example, Tr("ErrorPukTooLong", SmartCardPinConstants.PukLen) inserts the length in
        // place of {0}; without arguments the text is returned unformatted.
        return args.Length == 0 ? stringResource : string.Format(stringResource, args);
    }

    /// <summary>
    /// Set by Begin; a value of 1 makes the input configs append the last-attempt warning.
    /// </summary>
    public uint? RemainingAttempts { get; set; }

    public void BringToFront()
    {
        _dialog.BringToFront();
    }

    /// <summary>
    /// Runs under the show/close gate: a closed dialog is rebuilt, the busy flag is cleared, and
    /// the state is entered before the dialog is shown.
    /// </summary>
    private void ShowDialog(SmartCardAction action, IntPtr? parent)
    {
        _dialogShowCloseSemaphore.Wait();
        try
        {
            // A new dialog starts with the PIN-entry config, which EnterState replaces immediately
            // afterwards.
            if (_dialogClosed)
            {
                // Weil im Close-Handler Resourcen freigegeben werden, den Dialog hier neu erstellen. Sonst kommt es manchmal
                // zum Exception beim erneuten Öffnen, nachdem der erste Dialog über X beendet wurde.
                _dialog = SetupDialog(GetPinEnterConfig());
            }

            _dialog.Busy = false;

            EnterState(action);
            _dialog.Show(parent);
            _dialogClosed = false;
        }
        finally
        {
            _dialogShowCloseSemaphore.Release();
        }
    }


    /// <summary>
    /// Stores the per-call data first because the config builders read RemainingAttempts,
    /// ExternallyCancelable and ApplicationInfo when ShowDialog enters the state.
    /// </summary>
    public async Task<(SmartCardAction? Action, SecureString CurrentPin, SecureString NewPin, string Locale, uint? Codepage)> Begin(
        SmartCardAction action, 
        SmartCardActionArgs? args, 
        bool waitForUserAction)
    {
        _logger.LogInformation(nameof(Begin) + " {action}", Enum.GetName(typeof(SmartCardAction), action));
        RemainingAttempts = args?.RemainingAttempts;
        ApplicationInfo = args?.ApplicationInfo;
        ExternallyCancelable = args?.Cancelable ?? false;
        // A non-null locale is rejected before the dialog is shown.
        if (args?.Locale != null)
            throw new ArgumentException("Locale is not supported yet");

        ShowDialog(action, args?.Parent);

        // After a wait, the dialog stays busy while the caller works with the result, until Retry,
        // End or another Begin clears it.
        if (waitForUserAction)
        {
            var (exitAction, currentPin, newPin, locale, codepage) = await WaitForUserAction();
            _dialog.Busy = true;
            return (exitAction, currentPin, newPin, locale, codepage);
        }

        // Without waiting, the caller immediately gets the entered state and null values.
        return (_state, null, null, null, null);
    }


    /// <summary>
    /// Keeps the current state, shows the card error and waits again; it is valid only between
    /// Begin and End.
    /// </summary>
    public async Task<(SmartCardAction? Action, SecureString CurrentPin, SecureString NewPin, string Locale, uint? Codepage)> Retry(
        SmartCardError error, 
        bool waitForUserAction)
    {
        if (_dialogClosed)
            throw new InvalidOperationException($"Retry only allowed after {nameof(Begin)}");

        _dialog.Busy = false;
        SetError(error);

        if (waitForUserAction)
        {
            var result = await WaitForUserAction();
            _dialog.Busy = true;
            return result;
        }

        return (_state, null, null, null, null);
    }

    /// <summary>
    /// The resolver turns the current state and card error into text; an unknown reason with an
    /// error code also gets a help entry showing that code.
    /// </summary>
    private void SetError(SmartCardError smartCardError)
    {
        _logger.LogInformation(nameof(SetError) + " {reason} {code} {attempts}", smartCardError.Reason, smartCardError.ErrorCode, smartCardError.RemainingAttempts);
        var errorText = _errorTextResolver.Resolve(_state, smartCardError);

        var errorObject = smartCardError is { ErrorCode: not null, Reason: SmartCardErrorReason.Unknown }
            ? new ErrorObject(errorText, new ErrorInfo(smartCardError.ErrorCode.Value.ToString(), Tr("LinkTorderelHelpAction"), new StringCommand(_dialog.OnLinkClicked)))
            : new ErrorObject(errorText);

        // For states where IsExternalAction holds, the error is attached to the action area;
        // otherwise the first field is emptied and the error is attached to it, so the user must
        // type again.
        if (_state.IsExternalAction())
            _dialog.SetActionError(errorObject);
        else
        {
            _dialog.ClearInput(InputIdCurrentPin);
            _dialog.SetInputError(InputIdCurrentPin, errorObject);
        }
    }

    /// <summary>
    /// Turns the wait's outcome into the public result; false, from a cancel or close, gives all
    /// nulls, which callers can tell apart from a completed step by the null action.
    /// </summary>
    private async Task<(SmartCardAction?, SecureString, SecureString, string, uint?)> WaitForUserAction()
    {
        var success = await WaitForActionResult();
        if (success)
        {
            SecureString currentPin;
            SecureString newPin = null;
            // PinEnter and UnblockSystemPin return only the first field; the three input flows
            // also return the new PIN; the external, epilogue and notice states return just the
            // state.
            switch (_state)
            {
                case SmartCardAction.PinEnter:
                case SmartCardAction.UnblockSystemPin:
                    currentPin = _dialog.SecureInput[InputIdCurrentPin];
                    break;
                case SmartCardAction.PinChange:
                case SmartCardAction.InitializePin:
                case SmartCardAction.UnblockPin:
                    currentPin = _dialog.SecureInput[InputIdCurrentPin];
                    newPin = _dialog.SecureInput[InputIdNewPin1];
                    break;
                case SmartCardAction.PinEnterExternally:
                case SmartCardAction.PinChangeExternally:
                case SmartCardAction.InitializePinExternally:
                case SmartCardAction.UnblockPinExternally:
                    return (_state, null, null, null, null);
                case SmartCardAction.PinChangeEpilogue:
                case SmartCardAction.InitializePinEpilogue:
                case SmartCardAction.UnblockPinEpilogue:
                case SmartCardAction.SmartCardBlockedNotice:
                    return (_state, null, null, null, null);
                default:
                    // Any other state that signals success has no mapping and throws here.
                    throw new ArgumentOutOfRangeException();
            }

            // When no input language is reported, both the locale name and the code page come back
            // null.
            CultureInfo inputLanguage = _dialog.InputLanguage;
            return (_state, currentPin, newPin, inputLanguage?.Name, (uint?)inputLanguage?.TextInfo.ANSICodePage);
        }

        return (null, null, null, null, null);
    }

    /// <summary>
    /// Closes the dialog; the next Begin builds a fresh one.
    /// </summary>
    public async Task End()
    {
        _logger.LogInformation(nameof(End));
        await CloseDialog();
    }

    /// <summary>
    /// The busy flag is cleared before closing, and _dialogClosed is set only after the close
    /// completes, which is when ShowDialog will rebuild the dialog.
    /// </summary>
    private async Task CloseDialog()
    {
        await _dialogShowCloseSemaphore.WaitAsync();
        try
        {
            _dialog.Busy = false;
            await _dialog.Close();
            _dialogClosed = true;
        }
        finally
        {
            _dialogShowCloseSemaphore.Release();
        }
    }

    /// <summary>
    /// Closes under the gate before disposing, so the dialog is never disposed while ShowDialog
    /// could still be using it.
    /// </summary>
    private async Task DisposeDialog()
    {
        await CloseDialog();
        _dialog.Dispose();
    }

    /// <summary>
    /// Runs the disposal only once; later calls do nothing.
    /// </summary>
    protected virtual async Task Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
                await DisposeDialog();
            _disposedValue = true;
        }
    }

    /// <summary>
    /// Starts the asynchronous disposal and returns without awaiting it, so the dialog may still be
    /// closing when this method returns.
    /// </summary>
    public void Dispose()
    {
        _ = Dispose(disposing: true).ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Appends the warning after a blank line only when exactly one attempt remains.
    /// </summary>
    private void AddRemainingAttemptsDetailWarning(ref string details)
    {
        if (RemainingAttempts == 1)
            details += Environment.NewLine + Environment.NewLine + Tr("ActionPinEnterLastAttemptWarning");
    }

    #region DialogConfigs

    /// <summary>
    /// The PIN-entry screen has no cancel label; its PIN-change link targets the custom URI that
    /// the constructor's launcher handler turns into a state change.
    /// </summary>
    private CredentialUiConfig GetPinEnterConfig()
    {
        var fileProductName = Tr("ActionPinEnterAppDefault");
        var details = string.Format(Tr("ActionPinEnterDetails"), fileProductName);
        AddRemainingAttemptsDetailWarning(ref details);
        return new CredentialUiConfig(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.PinEnter", Tr("ActionPinEnterCaption"), details, Tr("ActionPinConfirm"), null, new List<InputFieldConfig>
        {
            new(InputIdCurrentPin, Tr("InputPinEnterCurrentLabel"), true) { Hint = Tr("InputPinHint") }
        },
            new List<LinkConfig>
            {
                new(Tr("LinkPinForgot"), Tr("LinkPinForgotAction")),
                new(Tr("LinkPinChange"), ActionUriPinChange.ToString())
                {
                    ToolTip = Tr("ActionPinChangeCaption"), AutomationId = "PinChangeLink"
                },
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            });
    }

    /// <summary>
    /// The PUK goes in the first field and the new PIN twice in the others, matching the checks in
    /// ExecuteUnblockPin.
    /// </summary>
    private CredentialUiConfig GetUnblockPinConfig()
    {
        var details = string.Format(Tr("ActionPukEnterDetails"));
        AddRemainingAttemptsDetailWarning(ref details);
        return new CredentialUiConfig(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.UnblockPin", Tr("ActionPukEnterCaption"), details, Tr("ActionPinConfirm"), Tr("ActionCancel"),
        new InputFieldConfig[]
        {
            new(InputIdCurrentPin, Tr("InputPukEnterCurrentLabel"), true) { Hint = Tr("InputPukHint") },
            new(InputIdNewPin1, Tr("InputPinChangeNewLabel"), true) { Hint = Tr("InputPinHint"), Caption = Tr("ActionPinChangeNewDetails") },
            new(InputIdNewPin2, Tr("InputPinChangeRepeatNewLabel"), true) { Hint = Tr("InputPinHint") }
        },
            new LinkConfig[]
            {
                new(Tr("LinkPukHelp"), Tr("LinkPukHelpAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            });
    }

    /// <summary>
    /// Same layout as the unblock screen, but the first field takes the transport PIN and is
    /// validated by its exact length.
    /// </summary>
    private CredentialUiConfig GetInitializePinConfig()
    {
        var details = string.Format(Tr("ActionTransportPinDetails"));
        AddRemainingAttemptsDetailWarning(ref details);
        return new CredentialUiConfig(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.InitializePin", Tr("ActionTransportPinCaption"), details, Tr("ActionPinConfirm"), Tr("ActionCancel"),
        new InputFieldConfig[]
        {
            new(InputIdCurrentPin, Tr("InputTransportCurrentLabel"), true) { Hint = Tr("InputPinHint") },
            new(InputIdNewPin1, Tr("InputPinChangeNewLabel"), true) { Hint = Tr("InputPinHint"), Caption = Tr("ActionPinChangeNewDetails") },
            new(InputIdNewPin2, Tr("InputPinChangeRepeatNewLabel"), true) { Hint = Tr("InputPinHint") }
        },
            new LinkConfig[]
            {
                new(Tr("LinkTransportPinHelp"), Tr("LinkTransportPinHelpAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            });
    }

    /// <summary>
    /// No input fields: confirming moves to InitializePin, while cancelling or closing ends the
    /// wait with false.
    /// </summary>
    private CredentialUiConfig GetInitializePinPrologueConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.InitializePinPrologue", Tr("ActionTransportPinActiveCaption"), Tr("ActionTransportPinActiveDetails"), Tr("ActionTransportPinConfirm"), Tr("ActionCancel"), null,
            new LinkConfig[]
            {
                new(Tr("LinkTransportPinHelp"), Tr("LinkTransportPinHelpAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            });

    /// <summary>
    /// Only a confirm label is given; confirming or closing this screen ends the wait with true.
    /// </summary>
    private CredentialUiConfig GetInitializePinEpilogueConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.PinInitializeEpilogue", Tr("ActionPinInitializedCaption"), Tr("ActionPinInitializedDetails"), Tr("ActionPinConfirm"));

    /// <summary>
    /// The cancel button reads Back when a return target exists, which is the case when the screen
    /// was opened from the PIN-entry link.
    /// </summary>
    private CredentialUiConfig GetPinChangeConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.PinChange", Tr("ActionPinChangeCaption"), Tr("ActionPinChangeDetails"), Tr("ActionPinConfirm"), _statePrevious == null ? Tr("ActionCancel") : Tr("ActionBack"),
            new InputFieldConfig[]
            {
                new(InputIdCurrentPin, Tr("InputPinChangeCurrentLabel"), true) { Hint = Tr("InputPinHint") },
                new(InputIdNewPin1, Tr("InputPinChangeNewLabel"), true) { Hint = Tr("InputPinHint"), Caption = Tr("ActionPinChangeNewDetails") },
                new(InputIdNewPin2, Tr("InputPinChangeRepeatNewLabel"), true) { Hint = Tr("InputPinHint") }
            },
            new LinkConfig[]
            {
                new(Tr("LinkPinForgot"), Tr("LinkPinForgotAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            });

    private CredentialUiConfig GetPinChangeEpilogueConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.PinChangeEpilogue", Tr("ActionPinChangedCaption"), Tr("ActionPinChangedDetails"), Tr("ActionPinConfirm"));

    /// <summary>
    /// Informational screen before PUK entry; confirming moves to UnblockPin.
    /// </summary>
    private CredentialUiConfig GetUnblockPinPrologueConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.UnblockPinPrologue", Tr("ActionPinBlockedCaption"), Tr("ActionPinBlockedDetails"), Tr("ActionPinBlockedConfirm"), Tr("ActionCancel"), null,
            new LinkConfig[]
            {
                new(Tr("LinkPukHelp"), Tr("LinkPukHelpAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            });

    private CredentialUiConfig GetUnblockPinEpilogueConfig() => new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.PinUnblockEpilogue", Tr("ActionPinUnblockedCaption"), Tr("ActionPinUnblockedDetails"), Tr("ActionPinConfirm"));

    /// <summary>
    /// Offers only an acknowledge button; confirming or closing both count as success.
    /// </summary>
    private CredentialUiConfig GetSmartCardBlockedNoticeConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.SmartCardBlockedNotice", Tr("ActionSmartCardBlockedCaption"), Tr("ActionSmartCardBlockedDetails"), Tr("ActionSmartCardBlockedUnderstand"), null, null,
            new LinkConfig[]
            {
                new(Tr("LinkSmartCardBlocked"), Tr("LinkSmartCardBlockedAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            });

    /// <summary>
    /// The PUK field reuses the PUK label and hint; there is no cancel label, and the
    /// remaining-attempts warning applies.
    /// </summary>
    private CredentialUiConfig GetUnblockSystemPinConfig()
    {
        var details = Tr("ActionUnblockSystemPinDetails");
        AddRemainingAttemptsDetailWarning(ref details);
        return new CredentialUiConfig(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.UnblockSystemPin", Tr("ActionUnblockSystemPinCaption"), details, Tr("ActionUnblockSystemPinConfirm"), null,
            new InputFieldConfig[] { new(InputIdCurrentPin, Tr("InputPukEnterCurrentLabel"), true) { Hint = Tr("InputPukHint") } },
            new LinkConfig[]
            {
                new(Tr("LinkPukHelp"), Tr("LinkPukHelpAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            });
    }

    /// <summary>
    /// No action label, since the PIN is entered outside this dialog; a cancel label is supplied
    /// only when the caller allowed cancelling, and the same flag is passed to the config.
    /// </summary>
    private CredentialUiConfig GetPinEnterExternallyConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.PinEnterExternally", Tr("ActionPinEnterExternallyCaption"), Tr("ActionPinEnterExternallyDetails"), null,
            ExternallyCancelable ? Tr("ActionPinEnterExternallyCancel") : null, null,
            new[]
            {
                new LinkConfig(Tr("LinkPinForgot"), Tr("LinkPinForgotAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            },
            ExternallyCancelable);

    private CredentialUiConfig GetPinChangeExternallyConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.PinChangeExternally", Tr("ActionPinChangeExternallyCaption"), Tr("ActionPinChangeExternallyDetails"), null,
            ExternallyCancelable ? Tr("ActionPinChangeExternallyCancel") : null, null,
            new[]
            {
                new LinkConfig(Tr("LinkPinForgot"), Tr("LinkPinForgotAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            },
            ExternallyCancelable);

    /// <summary>
    /// Like the other external screens, this only shows progress text and links, with cancelling
    /// controlled by ExternallyCancelable.
    /// </summary>
    private CredentialUiConfig GetInitializePinExternallyConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.InitializePinExternally", Tr("ActionInitializePinExternallyCaption"), Tr("ActionInitializePinExternallyDetails"), null,
            ExternallyCancelable ? Tr("ActionInitializePinExternallyCancel") : null, null,
            new[]
            {
                new LinkConfig(Tr("LinkTransportPinHelp"), Tr("LinkTransportPinHelpAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            },
            ExternallyCancelable);

    /// <summary>
    /// Uses the same texts as the internal transport-PIN prologue; confirming switches to
    /// InitializePinExternally and signals true at the same time.
    /// </summary>
    private CredentialUiConfig GetInitializePinExternallyPrologueConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.InitializePinExternallyPrologue", Tr("ActionTransportPinActiveCaption"), Tr("ActionTransportPinActiveDetails"), Tr("ActionTransportPinConfirm"), Tr("ActionCancel"), null,
            new[]
            {
                new LinkConfig(Tr("LinkTransportPinHelp"), Tr("LinkTransportPinHelpAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            });

    private CredentialUiConfig GetUnblockPinExternallyConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.UnblockPinExternally", Tr("ActionUnblockPinExternallyCaption"), Tr("ActionUnblockPinExternallyDetails"), null,
            ExternallyCancelable ? Tr("ActionUnblockPinExternallyCancel") : null, null,
            new[]
            {
                new LinkConfig(Tr("LinkPukHelp"), Tr("LinkPukHelpAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            },
            ExternallyCancelable);

    /// <summary>
    /// Uses the same texts as the internal PIN-blocked prologue; confirming switches to
    /// UnblockPinExternally and signals true.
    /// </summary>
    private CredentialUiConfig GetUnblockPinExternallyPrologueConfig() =>
        new(WhiteLabeled, "CalvaNor.SmartcardCredentialUi.UnblockPinExternallyPrologue", Tr("ActionPinBlockedCaption"), Tr("ActionPinBlockedDetails"), Tr("ActionPinBlockedConfirm"), Tr("ActionCancel"), null,
            new LinkConfig[]
            {
                new(Tr("LinkPukHelp"), Tr("LinkPukHelpAction")),
                new(Tr("LinkHelp" + (WhiteLabeled ? "" : "Torderel")), Tr("LinkTorderelHelpAction"))
            });

    #endregion
}
