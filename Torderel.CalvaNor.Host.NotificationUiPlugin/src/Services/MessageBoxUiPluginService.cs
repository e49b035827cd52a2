using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torderel.CalvaNor.Host.NotificationUiPlugin.Contract;
using Torderel.CalvaNor.Ipc.Commons;
using Torderel.CalvaNor.JsonRpc;
using Torderel.CalvaNor.JsonRpc.Contract;
using Torderel.CalvaNor.NamedPipe;
using Torderel.CalvaNor.NotificationUi;
using Torderel.CalvaNor.NotificationUi.Contract;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.Host.NotificationUiPlugin.Services;

/// <summary>
/// Hintergrunddienst, der die MessageBox-Oberfläche als JsonRpc-Server über eine Named Pipe bereitstellt.
/// </summary>
public class MessageBoxUiPluginService : BackgroundService
{
	private readonly IServiceProvider _services;
	private readonly ILogger<MessageBoxUiPluginService> _logger;
	private readonly INamedPipeJsonRpcServerFactory _factory;

	/// <summary>
	/// Konstruktor.
	/// </summary>
	/// <param name="services">Liste der registrierten Services.</param>
	/// <param name="logger">Logger.</param>
	/// <param name="factory">Ein Service zur Erzeugung von JsonRPC Servern.</param>
	public MessageBoxUiPluginService(IServiceProvider services, ILogger<MessageBoxUiPluginService> logger,
		INamedPipeJsonRpcServerFactory factory)
	{
		_services = services;
		_logger = logger;
		_factory = factory;

		_logger.LogInformation("Constructor");
	}

	/// <summary>
	/// Name des Plugins.
	/// </summary>
	public static string Name => "MessageBoxUiPlugin";

	/// <inheritdoc />
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		_logger.LogInformation("ExecuteAsync");

		// The parent of the assembly's own folder is appended to PATH so native libraries placed
		// there can be found; appending keeps existing entries first. Location is assumed to be
		// non-empty here, otherwise GetDirectoryName would yield null.
		var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
		var publishDir = Path.GetFullPath(Path.Combine(exeDir, ".."));
		Environment.SetEnvironmentVariable(
			"PATH",
			Environment.GetEnvironmentVariable("PATH")
			+ Path.PathSeparator
			+ publishDir);

		var endpointName = WellKnownIpcNameFactory.MessageBoxUi.CreateLocalServiceEndpointName(true);

		// The stopping token is passed to the server so host shutdown ends the listen loop; the
		// buffer size and AcrossSessions are handed through unchanged to the factory.
		var server = _factory.Get<IMessageBoxUiRpcServer>(
			_services,
			_logger,
			endpointName,
			stoppingToken,
			Constants.DefaultBufferSize,
			InterProcessAccess.AcrossSessions
		);

		// ExecuteAsync completes only when the listen task completes, so the background service
		// stays alive for as long as the server listens.
		await server.ListenToStreamAsync();
	}
}

/// <summary>
/// Implementierung des <see cref="IMessageBoxUiRpcServer"/>.
/// </summary>
/// <param name="logger">Logger.</param>
/// <param name="messageBoxUi">Anzeige der Konfirmationsdialoge.</param>
[SuppressMessage("Usage", "CA2000:Dispose objects before losing scope", Justification = "DisposeWindow muss von jsonrpc.net aufgerufen werden, nachdem der Dialog geschlossen wurde.")]
[Obfuscation(Exclude = true)]
public class MessageBoxUiRpcServer(ILogger<MessageBoxUiRpcServer> logger, IMessageBoxUi messageBoxUi) : IMessageBoxUiRpcServer
{

	private readonly ILogger<MessageBoxUiRpcServer> _logger = logger;
	private IMessageBoxUi _uiProvider = messageBoxUi;

	/// <summary>
	/// Mapped ulong -> nint.
	/// </summary>
	/// <param name="val">Der zu mappende Parameter.</param>
	/// <returns>Der gemappte Wert.</returns>
	private static nint? ToPtr(ulong? val) => val is null ? null : (nint?)val.Value;

	/// <inheritdoc />
	public string Show(string? text, string? caption = null, string? subCaption = null, MessageBoxButtons? buttons = null, MessageBoxIcon? icon = null, LinkConfig[]? links = null, ulong? hWndParent = null)
	{
		_logger.LogInformation("Show");

		// The dialog result is returned via ToString, so callers receive the enum name as text,
		// not its number.
		return _uiProvider.Show(text, caption, subCaption, buttons, icon, links, ToPtr(hWndParent)).ToString();
	}

	/// <inheritdoc />
	public string ShowCustomOkCancel(string? text, string? okButtonText, string? caption = null, string? subCaption = null, string? cancelButtonText = null, MessageBoxIcon? icon = null, LinkConfig[]? links = null, ulong? hWndParent = null)
	{
		_logger.LogInformation("ShowCustomOkCancel");

		return _uiProvider.ShowCustomOkCancel(text, okButtonText, caption, subCaption, cancelButtonText, icon, links, ToPtr(hWndParent)).ToString();
	}

	private bool _disposedValue;

	/// <summary>
	/// Gibt die MessageBox-Oberfläche frei.
	/// </summary>
	private void DisposeWindow() => _uiProvider.Dispose();

	/// <summary>
	/// Implementation of the dispose pattern.
	/// </summary>
	/// <param name="disposing">Ermöglicht verschiedene Ressourcenbereinigungen.</param>
	protected virtual void Dispose(bool disposing)
	{
		// The flag makes repeated Dispose calls release the UI provider only once.
		if (!_disposedValue)
		{
			if (disposing)
			{
				// The UI provider is released only on an explicit Dispose, never on the finalizer
				// path.
				DisposeWindow();
			}

			_disposedValue = true;
		}
	}

	/// <inheritdoc />
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
