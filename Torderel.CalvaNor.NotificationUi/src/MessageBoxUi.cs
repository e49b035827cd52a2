using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Torderel.CalvaNor.NotificationUi.Contract;
using MessageBoxResult = Torderel.CalvaNor.NotificationUi.Contract.MessageBoxResult;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.NotificationUi;

/// <summary>
/// Zeigt MessageBoxen an. Die Aufrufe kommen von Threads ohne Oberfläche (JsonRpc), daher läuft
/// jedes Fenster auf einem eigenen STA-Thread, auf dessen Ende der Aufruf wartet.
/// </summary>
public sealed class MessageBoxUi(ILogger<MessageBoxUi> logger) : IMessageBoxUi
{
	private const string OkText = "OK";
	private const string CancelText = "Abbrechen";
	private const string YesText = "Ja";
	private const string NoText = "Nein";

	private readonly ILogger<MessageBoxUi> _logger = logger;
	private MessageBoxWindow? _window;

	/// <inheritdoc />
	public MessageBoxResult Show(string? text, string? caption = null, string? subCaption = null, MessageBoxButtons? buttons = null, MessageBoxIcon? icon = null, LinkConfig[]? links = null, nint? hWndParent = null)
	{
		(string, MessageBoxResult)[] buttonList = buttons switch
		{
			MessageBoxButtons.OKCancel => [(OkText, MessageBoxResult.OK), (CancelText, MessageBoxResult.Cancel)],
			MessageBoxButtons.YesNoCancel => [(YesText, MessageBoxResult.Yes), (NoText, MessageBoxResult.No), (CancelText, MessageBoxResult.Cancel)],
			MessageBoxButtons.YesNo => [(YesText, MessageBoxResult.Yes), (NoText, MessageBoxResult.No)],
			_ => [(OkText, MessageBoxResult.OK)],
		};
		return ShowWindow(() => new MessageBoxWindow(_logger, text, caption, subCaption, buttonList, icon, links), hWndParent);
	}

	/// <inheritdoc />
	public MessageBoxResult ShowCustomOkCancel(string? text, string? okButtonText, string? caption = null, string? subCaption = null, string? cancelButtonText = null, MessageBoxIcon? icon = null, LinkConfig[]? links = null, nint? hWndParent = null)
	{
		(string, MessageBoxResult)[] buttonList = [(okButtonText ?? OkText, MessageBoxResult.OK), (cancelButtonText ?? CancelText, MessageBoxResult.Cancel)];
		return ShowWindow(() => new MessageBoxWindow(_logger, text, caption, subCaption, buttonList, icon, links), hWndParent);
	}

	/// <summary>
	/// Erzeugt das Fenster auf einem eigenen STA-Thread, zeigt es modal und wartet, bis es
	/// geschlossen ist. Ausnahmen des Fensters werden auf dem aufrufenden Thread weitergeworfen.
	/// </summary>
	private MessageBoxResult ShowWindow(Func<MessageBoxWindow> createWindow, nint? hWndParent)
	{
		var result = MessageBoxResult.None;
		ExceptionDispatchInfo? error = null;
		var thread = new Thread(() =>
		{
			try
			{
				var window = createWindow();
				if (hWndParent != null)
				{
					// Der Besitzer muss vor dem Anzeigen gesetzt werden.
					new WindowInteropHelper(window).Owner = hWndParent.Value;
					window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				}
				_window = window;
				window.ShowDialog();
				result = window.Result;
			}
			catch (Exception ex)
			{
				_logger.LogError("Error in message box thread: {message}", ex.Message);
				error = ExceptionDispatchInfo.Capture(ex);
			}
			finally
			{
				_window = null;
				Dispatcher.CurrentDispatcher.InvokeShutdown();
			}
		});
		// WPF-Fenster benötigen ein Single-Threaded Apartment.
		thread.SetApartmentState(ApartmentState.STA);
		thread.IsBackground = true;
		thread.Start();
		thread.Join();
		error?.Throw();
		_logger.LogInformation("MessageBox closed with {result}", result);
		return result;
	}

	/// <summary>
	/// Schließt eine noch offene MessageBox, so dass der wartende Aufruf mit ihrem Ergebnis zurückkehrt.
	/// </summary>
	public void Dispose()
	{
		var window = _window;
		window?.Dispatcher.BeginInvoke(window.Close);
	}
}
