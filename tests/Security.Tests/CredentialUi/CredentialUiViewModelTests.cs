/*
 * Drives the credential dialog's view model through a recording service. A click on the action
 * button must leave the entered secrets and texts in the service before its callback runs. A new
 * configuration must rebuild fields and links and drop the action error. Input errors must focus
 * only the first field and report on the property that field binds to.
 */
using System.Security;
using Torderel.CalvaNor.CredentialUi;
using Torderel.CalvaNor.CredentialUi.Contract;
using Torderel.CalvaNor.CredentialUi.ViewModels;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.CalvaNor.Ui.Styles.Common;

namespace Security.Tests.CredentialUi;

public class CredentialUiViewModelTests
{
    /// <summary>
    /// Each action click is logged as one string: secure entries as name=length, then a semicolon,
    /// then text entries as name=value, so the test sees what the service held at the moment of the
    /// callback.
    /// </summary>
    private class Service(CredentialUiConfig config) : ICredentialUiService
    {
        public readonly List<string> Clicks = [];
        public CredentialUiConfig Config => config;
        public IDictionary<string, SecureString> SecureInput { get; set; } = new Dictionary<string, SecureString>();
        public IDictionary<string, string> TextInput { get; set; } = new Dictionary<string, string>();
        public void OnActionButtonClicked() => Clicks.Add(string.Join(",", SecureInput.Select(p => $"{p.Key}={p.Value.Length}"))
            + ";" + string.Join(",", TextInput.Select(p => $"{p.Key}={p.Value}")));
        public void OnCancelButtonClicked() { }
        public void OnLinkClicked(string actionUri) { }
        public bool OnViewClosing() => false;
        public void OnViewClosed() { }
        public void OnDiagnosticInfo() { }
    }

    /// <summary>
    /// Builds three input fields, the third given false and prefilled text, plus one link; whether
    /// the dialog can be closed is the only part callers vary.
    /// </summary>
    private static CredentialUiConfig Config(bool closable = true) => new(true, "Window", "Caption", "Details", "OK",
        InputField: [new("Pin", "PIN"), new("Empty", "PUK"), new("Name", "Name", false) { PrefilledText = "Anna" }],
        Link: [new("Hilfe", "https://example.test/hilfe")], Closable: closable);

    [Fact]
    public void ActionButton_HandsSecretsAndTextsToTheServiceBeforeItsCallback()
    {
        var service = new Service(Config());
        // The service starts with a dictionary holding an unrelated entry; after the click that
        // dictionary is empty, so the view model does not just add to whatever the service held.
        var staleInput = new Dictionary<string, SecureString> { ["Old"] = "x".ToSecureString() };
        service.SecureInput = staleInput;
        var viewModel = new CredentialUiViewModel(service);
        viewModel.InputFields[0].Password = "123456".ToSecureString();

        viewModel.ActionButtonClicked.Execute(null);

        // Pin=6 is the six-character password, Empty=0 the untouched secret field, and the text
        // field reports its prefilled value.
        Assert.Equal(["Pin=6,Empty=0;Name=Anna"], service.Clicks);
        Assert.Empty(staleInput);
    }

    [Fact]
    public void UpdateConfig_ReplacesFieldsAndLinks_AndDropsTheActionError()
    {
        var viewModel = new CredentialUiViewModel(new Service(Config()));
        viewModel.SetActionError(new ErrorObject("Fehler"));

        viewModel.UpdateConfig(new CredentialUiConfig(false, "Notice", "Gesperrt", "Details", "OK", Closable: false));

        // The new configuration has no fields or links, so both lists end up empty, and the action
        // error set before is gone.
        Assert.Equal((false, true, "Notice", null), (viewModel.Closable, viewModel.ShowLogo, viewModel.WindowAutomationId, viewModel.ActionError));
        Assert.Empty(viewModel.InputFields);
        Assert.Empty(viewModel.Links);
        // A fresh view model shows that a link's tooltip is its target address.
        Assert.Equal("https://example.test/hilfe", new CredentialUiViewModel(new Service(Config())).Links.Single().ToolTip);
    }

    [Fact]
    public void InputErrors_FocusOnlyTheFirst_ReportOnTheBoundProperty_AndClearInputEmptiesTheField()
    {
        var viewModel = new CredentialUiViewModel(new Service(Config()));
        var (pin, name) = (viewModel.InputFields[0], viewModel.InputFields[2]);
        var changed = new List<string?>();
        pin.ErrorsChanged += (_, e) => changed.Add(e.PropertyName);
        name.ErrorsChanged += (_, e) => changed.Add(e.PropertyName);
        var first = new ErrorObject("zu kurz");

        viewModel.SetInputErrors([Tuple.Create("Pin", first), Tuple.Create("Name", new ErrorObject("leer"))]);
        // Only the first error in the list gets focus, and the stored error is not the ErrorObject
        // passed in, since that object stays unfocused.
        Assert.Equal((true, false, false), (pin.Error!.Focused, name.Error!.Focused, first.Focused));
        // Secret fields raise ErrorsChanged for Password and text fields for Text, one event each.
        Assert.Equal(["Password", "Text"], changed);

        viewModel.SetInputErrors([]);
        viewModel.ClearInputError("Name");
        viewModel.SetInputError("Pin", new ErrorObject("falsch"));
        // After the errors are cleared, a single new error is again the first one and is focused,
        // while Name holds no error.
        Assert.Equal((true, false), (pin.Error!.Focused, name.HasErrors));

        pin.Password = "123456".ToSecureString();
        viewModel.ClearInput("Pin");
        // ClearInput leaves an empty password and an empty text rather than null.
        Assert.Equal((0, ""), (pin.Password!.Length, pin.Text));
        // Naming a field that does not exist throws rather than being ignored.
        Assert.Throws<InvalidOperationException>(() => viewModel.ClearInput("Unknown"));
    }
}
