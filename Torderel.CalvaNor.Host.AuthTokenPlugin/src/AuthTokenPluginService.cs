/*
 * Runs as a hosted background service that answers authentication-token requests over a named
 * pipe. On start it attaches handlers to the pipe server's events and starts the server; the
 * cancellation callback detaches them again. A message starting with "GetAuthenticationToken"
 * looks up exactly one machine signature key in the user's key store, finds the certificate with
 * that key's thumbprint in the current user's personal store, and hands it to the token service.
 * It then asks the REST API service for a token and replies with the token or "NotAuthenticated".
 * "DeAuthenticateToken" is answered with "DeAuthenticated", and any other message with "Invalid".
 */
using Torderel.CalvaNor.AuthToken.Contract;
using Torderel.CalvaNor.Cryptography;
using Torderel.CalvaNor.Ipc.Commons;
using Torderel.CalvaNor.NamedPipe;
using Torderel.CalvaNor.NamedPipe.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Host.AuthTokenPlugin.Services;

public class AuthTokenPluginService : BackgroundService
{
  // Fields
  private readonly ILogger<AuthTokenPluginService> _logger;
  private readonly IServiceProvider _services;
  private readonly IAuthenticationTokenService _authenticationTokenService;
  private readonly ITmsRestApiService _tmsRestApiService;
  private readonly INamedPipeCommNetService _namedPipeCommNetService;
  private readonly NamedPipeServer _namedPipeServer;
  /// <summary>
  /// Buffer size passed to the pipe server when it is created in the constructor.
  /// </summary>
  private const int NamedPipeBufferSize = 1024;
  private const InterProcessAccess NamedPipeAccess = InterProcessAccess.ThisSession;

  // Constructors
  public AuthTokenPluginService(IServiceProvider services,
                                ILogger<AuthTokenPluginService> logger,
                                INamedPipeCommNetService namedPipeCommNetService)
  {
    _logger = logger;
    _logger.LogInformation("Constructor");

    _services = services;
    _namedPipeCommNetService = namedPipeCommNetService;
    // Both services are resolved from the provider; GetRequiredService throws if either is not
    // registered, so construction of this service fails too.
    _authenticationTokenService = _services.GetRequiredService<IAuthenticationTokenService>();
    _tmsRestApiService = _services.GetRequiredService<ITmsRestApiService>();

    var localServerName = WellKnownIpcNameFactory.AuthToken.CreateLocalServiceEndpointName();
    _namedPipeServer = _namedPipeCommNetService.CreateOrGetServer(localServerName, NamedPipeBufferSize, NamedPipeAccess);
  }

  // Properties
  public static string Name { get; } = "AuthTokenPlugin";

  // Methods
  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    _logger.LogInformation(nameof(ExecuteAsync));

    // The callback runs when the host signals shutdown and removes the same five handlers added
    // below, so later pipe events are no longer handled by this instance.
    stoppingToken.Register(() =>
    {
      _logger.LogInformation(nameof(AuthTokenPluginService) + " terminated by cancellation token.");
      _namedPipeServer.ClientConnected -= NamedPipeServer_ClientConnected;
      _namedPipeServer.Disconnected -= NamedPipeServer_Disconnected;
      _namedPipeServer.ServerStarted -= NamedPipeServer_ServerStarted;
      _namedPipeServer.ServerStopped -= NamedPipeServer_ServerStopped;
      _namedPipeServer.MessageReceived -= NamedPipeServer_MessageReceived;
    });

    _namedPipeServer.ClientConnected += NamedPipeServer_ClientConnected;
    _namedPipeServer.Disconnected += NamedPipeServer_Disconnected;
    _namedPipeServer.ServerStarted += NamedPipeServer_ServerStarted;
    _namedPipeServer.ServerStopped += NamedPipeServer_ServerStopped;
    _namedPipeServer.MessageReceived += NamedPipeServer_MessageReceived;
    // ExecuteAsync finishes when the task returned by Start completes.
    await _namedPipeServer.Start();
  }

  /// <summary>
  /// Being async void, any exception escaping here cannot be observed by the event raiser, which is
  /// why the whole body sits inside an outer try/catch.
  /// </summary>
  private async void NamedPipeServer_MessageReceived(object? sender, MessageReceivedEventArgs e)
  {
    _logger.LogInformation(nameof(NamedPipeServer_MessageReceived));

    try
    {
      // This is a prefix match, so "GetAuthenticationTokenSilent" also enters this branch; the
      // silent variant is told apart on the next line.
      if (e.Message.StartsWith("GetAuthenticationToken"))
      {
        try
        {
          // For example, "GetAuthenticationTokenSilent" gives Silent, while
          // "GetAuthenticationToken" or any other text after that prefix gives Default.
          var silentMode = e.Message.StartsWith("GetAuthenticationTokenSilent") ? SilentMode.Silent : SilentMode.Default;

          var cryptographicKeyStore = new CryptographicKeyStore(ProviderType.CspRsaFull, CryptographicContext.User);
          const TorderelKeyType torderelKeyType = TorderelKeyType.Machine;
          const KeyNumber keyNumber = KeyNumber.Signature;
          // Keys are narrowed first by the machine key attribute and then by the signature key
          // number. Exactly one key must remain.
          var mandantCertificates = cryptographicKeyStore.Keys.FindByTorderelKeyAttribute(torderelKeyType, true)
                                                              .FindByKeyAttribute(keyNumber);
          // With no match or with several matches, the client gets "NotAuthenticated" and no
          // certificate is chosen.
          if (mandantCertificates.Count == 0)
          {
            var errorMessage = $"No key was found that matches the torderel key attribute '{torderelKeyType}' and the key attribute '{keyNumber}'";
            _logger.LogError(errorMessage);
            (sender as NamedPipeServer)?.Send("NotAuthenticated", e.ClientId);
            return;
          }

          if (mandantCertificates.Count > 1)
          {
            var errorMessage = $"multiple keys were found that matches the torderel key attribute '{torderelKeyType}' and the key attribute '{keyNumber}'";
            _logger.LogError(errorMessage);
            (sender as NamedPipeServer)?.Send("NotAuthenticated", e.ClientId);
            return;
          }

          // The key's thumbprint is used to fetch the matching certificate from the CurrentUser
          // personal store, opened read-only.
          var thumbprint = mandantCertificates[0].Certificate.Thumbprint;
          using var certificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
          certificateStore.Open(OpenFlags.ReadOnly);
          // Passing false for validOnly means certificates that fail chain validation are still
          // returned.
          var certificates = certificateStore.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
          if (certificates.Count == 0)
          {
            var errorMessage = $"No certificate was found that matches the thumbprint '{thumbprint}'.";
            _logger.LogError(errorMessage);
            (sender as NamedPipeServer)?.Send("NotAuthenticated", e.ClientId);
            return;
          }

          if (certificates.Count > 1)
          {
            var errorMessage = $"Multiple certificates were found that match the thumbprint '{thumbprint}'. Aborting operation.";
            _logger.LogError(errorMessage);
            (sender as NamedPipeServer)?.Send("NotAuthenticated", e.ClientId);
            return;
          }

          var certificate = certificates[0];
          // The certificate is given to the token service before the REST call below is made.
          _authenticationTokenService.SetCertificate(certificate);

          var token = await _tmsRestApiService.UpdateTokenAsync(silentMode)
                                              .ConfigureAwait(true);

          // The update call reports failures as these five strings in place of a token. Any of
          // them becomes "NotAuthenticated", and any other string is sent to the client as the
          // token itself.
          if (Equals(token, "TimeDifference") ||
              Equals(token, "InvalidGrant") ||
              Equals(token, "HttpRequest") ||
              Equals(token, "Deserialize") ||
              Equals(token, "Authentication"))
          {
            _logger.LogError(token);
            (sender as NamedPipeServer)?.Send("NotAuthenticated", e.ClientId);
          }
          else
          {
            _logger.LogInformation("Authenticated");
            (sender as NamedPipeServer)?.Send(token, e.ClientId);
          }
        }
        catch (Exception exception)
        {
          // Any exception from the key lookup, store access or token request is logged at
          // Information level and answered with "NotAuthenticated".
          _logger.LogInformation(exception.ToString());
          (sender as NamedPipeServer)?.Send("NotAuthenticated", e.ClientId);
        }
      }
      else
      {
        // No state is changed here. The reply is "DeAuthenticated" unless that send throws, in
        // which case "NotDeAuthenticated" is attempted.
        if (e.Message.StartsWith("DeAuthenticateToken"))
        {
          try
          {
            _logger.LogInformation("DeAuthenticated");
            (sender as NamedPipeServer)?.Send("DeAuthenticated", e.ClientId);
          }
          catch (Exception exception)
          {
            _logger.LogInformation(exception.ToString());
            (sender as NamedPipeServer)?.Send("NotDeAuthenticated", e.ClientId);
          }
        }
        else
        {
          // Messages matching neither prefix, including an empty message, are answered with
          // "Invalid".
          _logger.LogInformation("Invalid");
          (sender as NamedPipeServer)?.Send("Invalid", e.ClientId);
        }
      }
    }
    catch (Exception exception)
    {
      // Catches exceptions thrown by the sends inside the inner catch blocks, so they are only
      // logged.
      _logger.LogInformation(exception.ToString());
    }
  }


  /// <summary>
  /// This and the three handlers below only log the name of the pipe event they receive.
  /// </summary>
  private void NamedPipeServer_ServerStarted(object? sender, EventArgs e)
  {
    _logger.LogInformation(nameof(NamedPipeServer_ServerStarted));
  }


  private void NamedPipeServer_ServerStopped(object? sender, EventArgs e)
  {
    _logger.LogInformation(nameof(NamedPipeServer_ServerStopped));
  }


  private void NamedPipeServer_Disconnected(object? sender, DisconnectedEventArgs e)
  {
    _logger.LogInformation(nameof(NamedPipeServer_Disconnected));
  }


  private void NamedPipeServer_ClientConnected(object? sender, ClientConnectedEventArgs e)
  {
    _logger.LogInformation(nameof(NamedPipeServer_ClientConnected));
  }
}
