/*
 * Immutable display data for one link; the action URI serves as the tool tip when none is given,
 * and null automation ids become empty.
 */
namespace Torderel.CalvaNor.CredentialUi.ViewModels;

public class LinkConfigurationViewModel
{
    public LinkConfigurationViewModel(string text, string actionUri, string? automationId = null, string? toolTip = null)
    {
        Text = text;
        ActionUri = actionUri;
        ToolTip = toolTip ?? actionUri;
        AutomationId = automationId ?? string.Empty;
    }

    public string Text { get; }
    public string ActionUri { get; }
    public string ToolTip { get; }
    public string AutomationId { get; }
}
