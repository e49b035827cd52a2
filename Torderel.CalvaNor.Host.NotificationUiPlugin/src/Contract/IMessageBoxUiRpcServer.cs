using System;
using System.Reflection;

using Torderel.CalvaNor.NotificationUi;
using Torderel.CalvaNor.NotificationUi.Contract;

namespace Torderel.CalvaNor.Host.NotificationUiPlugin.Contract;

/// <summary>
/// JsonRpc-Schnittstelle.
/// </summary>
[Obfuscation(Exclude = true)]
public interface IMessageBoxUiRpcServer : IDisposable
{
	/// <summary>
	/// Zeigt eine MessageBox mit den angegebenen Meldungen auf der Benutzeroberfläche an.
	/// </summary>
	/// <param name="text">Der anzuzeigende Text.</param>
	/// <param name="caption">Der Beschriftungstext.</param>
	/// <param name="subCaption">Der Unterbeschriftungstext.</param>
	/// <param name="buttons">Die anzuzeigenden Buttons.</param>
	/// <param name="icon">Das anzugebene Symbol.</param>
	/// <param name="links">Anzufügende Hyperlinks.</param>
	/// <param name="hWndParent">Handle des übergeordneten Fensters.</param>
	/// <returns>Das Ergebnis des Dialogs als Text.</returns>
	string Show(string? text,
		string? caption = null,
		string? subCaption = null,
		MessageBoxButtons? buttons = null,
		MessageBoxIcon? icon = null,
		LinkConfig[]? links = null,
		ulong? hWndParent = null
	);

	/// <summary>
	/// Zeigt eine MessageBox mit den angegebenen Meldungen auf der Benutzeroberfläche an.
	/// </summary>
	/// <param name="text">Der anzuzeigende Text.</param>
	/// <param name="okButtonText">Der anzuzeigende Text des OK-Button.</param>
	/// <param name="caption">Der Beschriftungstext.</param>
	/// <param name="subCaption">Der Unterbeschriftungstext.</param>
	/// <param name="cancelButtonText">Der anzuzeigende Text des Abbrechen-Button.</param>
	/// <param name="icon">Das anzugebene Symbol.</param>
	/// <param name="links">Anzufügende Hyperlinks.</param>
	/// <param name="hWndParent">Handle des übergeordneten Fensters.</param>
	/// <returns>Das Ergebnis des Dialogs als Text.</returns>
	string ShowCustomOkCancel(string? text,
		string? okButtonText,
		string? caption = null,
		string? subCaption = null,
		string? cancelButtonText = null,
		MessageBoxIcon? icon = null,
		LinkConfig[]? links = null,
		ulong? hWndParent = null
	);
}
