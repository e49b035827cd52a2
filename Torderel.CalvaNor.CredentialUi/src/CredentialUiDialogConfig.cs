using System.Collections.Generic;


namespace Torderel.CalvaNor.CredentialUi
{
    /// <summary>
    /// Configures the credential UI.
    /// </summary>
    /// <param name="Whitelabel">To be used when deploying an external tool. <c>true</c> if UI should not show any TORDEREL SE related information, otherwise <c>false</c>.</param>
    /// <param name="WindowAutomationId">the value of the <see cref="System.Windows.Automation.AutomationProperties.AutomationId"/> attached to the window element.</param>
    /// <param name="ActionCaption">Window caption displayed while requesting login data (in credential mode)</param>
    /// <param name="ActionDetails">Window message displayed while requesting login data (in credential mode)</param>
    /// <param name="ActionButtonCaption">Text of the ActionButton.</param>
    /// <param name="CancelButtonCaption">If null, no CancelButton will be shown.</param>
    /// <param name="InputField">Input fields to be displayed and submitted with ActionButton.</param>
    /// <param name="Link">Links to be displayed.</param>
    public sealed record CredentialUiConfig(
        bool Whitelabel,
        string WindowAutomationId,
        string ActionCaption,
        string ActionDetails,
        string ActionButtonCaption,
        string? CancelButtonCaption = null,
        IEnumerable<InputFieldConfig>? InputField = null,
        IEnumerable<LinkConfig>? Link = null,
        bool Closable = true);

    /// <summary>
    /// Used by the credential UI to display and read values from an input field.
    /// </summary>
    /// <param name="Id">Id to identify the input after the ActionButton was pressed.</param>
    /// <param name="Label">Input label displayed to the user.</param>
    /// <param name="IsSecure">Determines whether the input characters are masked in the display. The type of the input determines if the data is stored as String or as System.Security.SecureString.</param>
    /// <param name="Caption">Tooltip caption displayed to the user.</param>
    /// <param name="Hint">Text displayed to the user in case the input is empty.</param>
    /// <param name="PrefilledText">Text displayed to the user to prefill the masked input.</param>
    public sealed record InputFieldConfig(
        string Id,
        string Label,
        bool IsSecure = true
    )
    {
        /// <summary>
        /// Caption, Hint and PrefilledText are optional. Each one is null unless it is set through
        /// an object initializer.
        /// </summary>
        public string? Caption { get; init; }
        public string? Hint { get; init; }
        public string? PrefilledText { get; init; }
    }

    /// <summary>
    /// Used by the credential UI to display and linked <see cref="LinkConfig.Text"/> to a Uri given <see cref="LinkConfig.ActionUri"/>.
    /// </summary>
    /// <param name="Text">Text of the link label.</param>
    /// <param name="ActionUri">Uri to be invoked when link was clicked.</param>
    /// <param name="AutomationId">the value of the <see cref="System.Windows.Automation.AutomationProperties.AutomationId"/> attached to the link element.</param>
    /// <param name="ToolTip">tooltip text displayed on hover. If not set, <see cref="LinkConfig.ActionUri"/> will be displayed as tooltip.</param>
    public sealed record LinkConfig(
        string Text,
        string ActionUri
    )
    {
        /// <summary>
        /// The positional ActionUri parameter is redeclared as an init property, so its value can
        /// be replaced with a with-expression.
        /// </summary>
        public string ActionUri { get; init; } = ActionUri;
        public string? AutomationId { get; init; }
        /// <summary>
        /// The tooltip defaults to the constructor's ActionUri. It is not recomputed when ActionUri
        /// is later changed through init, and setting it to null removes the default.
        /// </summary>
        public string? ToolTip { get; init; } = ActionUri;
    }
}
