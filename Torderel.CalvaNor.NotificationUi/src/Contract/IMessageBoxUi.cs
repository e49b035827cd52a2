using System;

namespace Torderel.CalvaNor.NotificationUi.Contract;

/// <summary>
/// Zeigt MessageBoxen auf der Benutzeroberfläche an.
/// </summary>
public interface IMessageBoxUi : IDisposable
{
	/// <summary>
	/// Zeigt eine MessageBox an und wartet, bis sie geschlossen wird.
	/// </summary>
	/// <param name="text">Der anzuzeigende Text.</param>
	/// <param name="caption">Der Beschriftungstext.</param>
	/// <param name="subCaption">Der Unterbeschriftungstext.</param>
	/// <param name="buttons">Die anzuzeigenden Buttons, ohne Angabe nur OK.</param>
	/// <param name="icon">Das anzugebene Symbol.</param>
	/// <param name="links">Anzufügende Hyperlinks.</param>
	/// <param name="hWndParent">Handle des übergeordneten Fensters.</param>
	/// <returns>Der gewählte Button; None, wenn die MessageBox ohne Button geschlossen wurde.</returns>
	MessageBoxResult Show(string? text,
		string? caption = null,
		string? subCaption = null,
		MessageBoxButtons? buttons = null,
		MessageBoxIcon? icon = null,
		LinkConfig[]? links = null,
		nint? hWndParent = null
	);

	/// <summary>
	/// Zeigt eine MessageBox mit OK- und Abbrechen-Button mit eigenen Texten an und wartet, bis sie geschlossen wird.
	/// </summary>
	/// <param name="text">Der anzuzeigende Text.</param>
	/// <param name="okButtonText">Der anzuzeigende Text des OK-Button.</param>
	/// <param name="caption">Der Beschriftungstext.</param>
	/// <param name="subCaption">Der Unterbeschriftungstext.</param>
	/// <param name="cancelButtonText">Der anzuzeigende Text des Abbrechen-Button.</param>
	/// <param name="icon">Das anzugebene Symbol.</param>
	/// <param name="links">Anzufügende Hyperlinks.</param>
	/// <param name="hWndParent">Handle des übergeordneten Fensters.</param>
	/// <returns>OK oder Cancel.</returns>
	MessageBoxResult ShowCustomOkCancel(string? text,
		string? okButtonText,
		string? caption = null,
		string? subCaption = null,
		string? cancelButtonText = null,
		MessageBoxIcon? icon = null,
		LinkConfig[]? links = null,
		nint? hWndParent = null
	);
}

/// <summary>
/// Die Buttons einer MessageBox (Werte wie <see cref="MessageBoxButton"/>).
/// </summary>
public enum MessageBoxButtons
{
	OK = 0,
	OKCancel = 1,
	YesNoCancel = 3,
	YesNo = 4,
}

/// <summary>
/// Das Symbol einer MessageBox (Werte wie <see cref="MessageBoxImage"/>).
/// </summary>
public enum MessageBoxIcon
{
	None = 0,
	Error = 16,
	Question = 32,
	Warning = 48,
	Information = 64,
}

/// <summary>
/// Ein Hyperlink in einer MessageBox.
/// </summary>
/// <param name="Text">Der angezeigte Text.</param>
/// <param name="ActionUri">Die beim Klick geöffnete https-Adresse.</param>
public record LinkConfig(string Text, string ActionUri);

/// <summary>
/// Der gewählte Button einer MessageBox, mit den Werten von System.Windows.MessageBoxResult.
/// </summary>
public enum MessageBoxResult
{
	None = 0,
	OK = 1,
	Cancel = 2,
	Yes = 6,
	No = 7
}
