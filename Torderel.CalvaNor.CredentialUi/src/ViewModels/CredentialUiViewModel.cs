/*
 * View model for the credential prompt window. It mirrors a CredentialUiConfig from
 * ICredentialUiService into bindable properties and collections, and it routes button, link, close
 * and diagnostic commands back to that service. Before the action callback runs, the entered
 * values are copied into the service's SecureInput and TextInput dictionaries, keyed by field id.
 * UpdateConfig can be called again to rebuild captions, fields and links and to clear the action
 * error. The error helpers find fields by id. The parameterless constructor and the field
 * initializers supply sample content for the designer, and UpdateConfig overwrites that content.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows;
using Torderel.CalvaNor.CredentialUi.Contract;
using Torderel.CalvaNor.Ui.Styles.Common;

namespace Torderel.CalvaNor.CredentialUi.ViewModels;

public class CredentialUiViewModel : INotifyPropertyChanged
{
    public ObservableCollection<InputFieldConfigViewModel> InputFields { get; init; } = [];
    public ObservableCollection<LinkConfigurationViewModel> Links { get; } = [];

    /// <summary>
    /// The window's OnClosing cancels closing when this returns true, and only asks it when
    /// Closable is true.
    /// </summary>
    public Func<bool>? ViewClosing { get; set; }
    public CredentialUiViewModel(ICredentialUiService credentialUi)
    {
        UpdateConfig(credentialUi.Config);
        ActionButtonClicked = new VoidCommand(() =>
        {
            // Copying runs before the service callback, so the service reads the input of this
            // click and not of an earlier one.
            CopyInputToService();
            credentialUi.OnActionButtonClicked();
        });
        CancelButtonClicked =
            new VoidCommand(credentialUi.OnCancelButtonClicked);
        LinkClicked = new StringCommand(credentialUi.OnLinkClicked);
        ViewClosed = new VoidCommand(credentialUi.OnViewClosed);
        ViewClosing = credentialUi.OnViewClosing;
        DiagnosticInfo = new VoidCommand(credentialUi.OnDiagnosticInfo);

        void CopyInputToService()
        {
            // The current dictionaries are emptied before new ones are assigned, so any other
            // holder of the old instances also sees them empty.
            credentialUi.SecureInput.Clear();
            credentialUi.TextInput.Clear();
            // ToDictionary throws on a duplicate field id. Fields with no entry become an empty
            // SecureString or an empty string, so every field id appears exactly once across the
            // two dictionaries.
            credentialUi.SecureInput = InputFields
                .Where(i => i is { IsPassword: true })
                .ToDictionary(x => x.Id, x => x.Password ?? new SecureString());
            var textFields = InputFields.Where(i => i is { IsPassword: false });
            credentialUi.TextInput = textFields.ToDictionary(x => x.Id, x => x.Text ?? string.Empty);
        }
    }

    /// <summary>
    /// The fields and links are rebuilt from scratch, so earlier input and field errors are
    /// dropped. A null field or link list leaves the collection empty.
    /// </summary>
    public void UpdateConfig(CredentialUiConfig config)
    {
        ShowLogo = !config.Whitelabel;
        WindowAutomationId = config.WindowAutomationId;
        Closable = config.Closable;
        ActionCaption = config.ActionCaption;
        ActionDetails = config.ActionDetails;
        ActionError = null;
        ActionButtonCaption = config.ActionButtonCaption;
        CancelButtonCaption = config.CancelButtonCaption;

        InputFields.Clear();
        if (config.InputField != null)
        {
            foreach (var inputFieldConfig in config.InputField)
            {
                // For a secure field the prefilled Text is never copied to the service, because
                // only Password is read for those fields.
                InputFields.Add(new InputFieldConfigViewModel(inputFieldConfig.Id, inputFieldConfig.IsSecure)
                {
                    Caption = inputFieldConfig.Caption,
                    Hint = inputFieldConfig.Hint,
                    Label = inputFieldConfig.Label,
                    Text = inputFieldConfig.PrefilledText
                });
            }
        }

        Links.Clear();
        if (config.Link != null)
        {
            foreach (var linkConfig in config.Link)
            {
                Links.Add(new LinkConfigurationViewModel(linkConfig.Text, linkConfig.ActionUri, linkConfig.AutomationId, linkConfig.ToolTip));
            }
        }
    }

    /// <summary>
    /// Commands and ViewClosing stay unset here, and Links is replaced by a new collection rather
    /// than filled.
    /// </summary>
    public CredentialUiViewModel() // just for the Visual Designer, do not use in runtime!
    {
        InputFields.Add(new InputFieldConfigViewModel("input1", true)
        {
            Caption = "Caption 1",
            Hint = "Hint 1",
            Label = "Label 1"
        });
        InputFields.Add(new InputFieldConfigViewModel("input2", false)
        {
            Caption = "",
            Hint = "Hint 2",
            Text = "Predefined Text (not Hint)",
            Label = "Label 2"
        });
        InputFields.Add(new InputFieldConfigViewModel("input3", true)
        {
            Caption = "Caption 3",
            Hint = "Hint 3",
            Label = "Label 3"
        });
        Links = new ObservableCollection<LinkConfigurationViewModel>
        {
            new("Google", "https://google.com"),
            new("Bing", "https://bing.com"),
            new("Torderel", "https://torderel.example"),
            new("PIN ändern", "CredentialUi://ChangePin")
        };
    }

        private string _windowAutomationId = "CalvaNor.CredentialUi";
    public string WindowAutomationId
    {
        get => _windowAutomationId;
        set => SetField(ref _windowAutomationId, value);
    }

    private bool _showLogo = true;
    public bool ShowLogo
    {
        get => _showLogo;
        set => SetField(ref _showLogo, value);
    }

    private bool _closable = true;
    public bool Closable
    {
        get => _closable;
        set => SetField(ref _closable, value);
    }

    private bool _busy;
    public bool Busy
    {
        get => _busy;
        set => SetField(ref _busy, value);
    }

    private string? _actionCaption = "Action Caption With Line Break";
    public string? ActionCaption
    {
        get => _actionCaption;
        set => SetField(ref _actionCaption, value);
    }

    /// <summary>
    /// The sample error shows only in the designer, because the runtime constructor clears it
    /// through UpdateConfig.
    /// </summary>
    private ErrorObject? _actionError = new("Error Lorem ipsum dolor sit amet, consetetur sadipscing elitr!");
    public ErrorObject? ActionError
    {
        get => _actionError;
        set => SetField(ref _actionError, value);
    }

    private string? _actionDetails = "Action Lorem ipsum dolor sit amet, consetetur sadipscing elitr, sed diam nonumy eirmod tempor invidunt ut labore et dolore magna aliquyam erat, sed diam voluptua.";
    public string? ActionDetails
    {
        get => _actionDetails;
        set => SetField(ref _actionDetails, value);
    }

    private string? _actionButtonCaption = "Action Button";
    public string? ActionButtonCaption
    {
        get => _actionButtonCaption;
        set => SetField(ref _actionButtonCaption, value);
    }

    private string? _cancelButtonCaption = "Cancel Button";
    public string? CancelButtonCaption
    {
        get => _cancelButtonCaption;
        set => SetField(ref _cancelButtonCaption, value);
    }

    public VoidCommand ActionButtonClicked { get; set; }
    public VoidCommand CancelButtonClicked { get; set; }
    public VoidCommand ViewClosed { get; set; }

    public StringCommand LinkClicked { get; set; }

    public VoidCommand DiagnosticInfo { get; }

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// If the new value equals the old one under the default comparer, nothing is stored or raised.
    /// For reference types without their own Equals, that means the same instance.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    #endregion

    /// <summary>
    /// First throws InvalidOperationException when no field has the id. The empty SecureString
    /// makes the window clear a bound password box.
    /// </summary>
    public void ClearInput(string id)
    {
        var input = InputFields.First(i => i.Id == id);
        input.Password = new SecureString();
        input.Text = string.Empty;
    }

    private void SetInputErrorInternal(string id, ErrorObject? error)
    {
        var input = InputFields.First(i => i.Id == id);
        input.Error = error;
    }

    /// <summary>
    /// The with expression returns a copy, so the caller's ErrorObject keeps its own Focused value.
    /// </summary>
    private static ErrorObject FocusedError(ErrorObject err) => err with { Focused = true };

    /// <summary>
    /// Only the first pair is marked focused, so focus goes to the first field with an error. An
    /// empty sequence changes nothing. An unknown id throws from First partway through, and a
    /// repeated id ends with its last error.
    /// </summary>
    public void SetInputErrors(IEnumerable<Tuple<string, ErrorObject>> idErrorTuples)
    {
        var idErrors = idErrorTuples.ToList();
        if (!idErrors.Any()) return;
        var (id, err) = idErrors[0];
        idErrors[0] = new Tuple<string, ErrorObject>(id, FocusedError(err));
        foreach (var (inputId, error) in idErrors)
        {
            SetInputErrorInternal(inputId, error);
        }
    }

    public void SetInputError(string id, ErrorObject error)
    {
        // A single error is always the focused one.
        SetInputErrorInternal(id, FocusedError(error));
    }

    public void ClearInputError(string id)
    {
        SetInputErrorInternal(id, null);
    }

    public void SetActionError(ErrorObject error)
    {
        // Unlike field errors, the action error is stored as given, with Focused unchanged.
        ActionError = error;
    }

    public void ClearActionError()
    {
        ActionError = null;
    }
}
