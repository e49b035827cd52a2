using System.Windows.Input;

namespace Torderel.CalvaNor.Ui.Styles.Common;

/// <summary>
/// An error shown at an input field or action.
/// </summary>
/// <param name="Message">Text of the error.</param>
/// <param name="Info">Code and help link of the error, if any.</param>
public record ErrorObject(string Message, ErrorInfo? Info = null)
{
    /// <summary>
    /// Whether the element showing the error takes the focus.
    /// </summary>
    public bool Focused { get; init; }
}

/// <summary>
/// Details of an error: its code and a help link run through a command.
/// </summary>
/// <param name="ErrorCode">Code of the error.</param>
/// <param name="HelpUri">Address of the help; the parameter of <paramref name="HelpCommand"/>.</param>
/// <param name="HelpCommand">Opens the help.</param>
public record ErrorInfo(string ErrorCode, string HelpUri, ICommand HelpCommand);
