/*
 * Fills the dependency injection container for the host. The named-pipe JSON-RPC server factory is
 * always registered. Each of the three plugin groups is added only when its configuration section
 * enables it, and every group ends with a hosted service, which the host starts. Singletons are
 * shared across the whole container, while transients are created new for each resolution.
 */
using Torderel.CalvaNor.CredentialUi;
using Torderel.CalvaNor.CredentialUi.Contract;
using Torderel.CalvaNor.Host.AuthTokenPlugin.Services;
using Torderel.CalvaNor.Host.CredentialUiPlugin.Contract;
using Torderel.CalvaNor.Host.CredentialUiPlugin.Services;
using Torderel.CalvaNor.Host.NotificationUiPlugin.Contract;
using Torderel.CalvaNor.Host.NotificationUiPlugin.Services;
using Torderel.CalvaNor.JsonRpc;
using Torderel.CalvaNor.JsonRpc.Contract;
using Torderel.CalvaNor.AuthToken.Contract;
using Torderel.CalvaNor.AuthToken.Services;
using Torderel.CalvaNor.NamedPipe;
using Torderel.CalvaNor.NamedPipe.Contracts;
using Torderel.CalvaNor.NotificationUi;
using Torderel.CalvaNor.NotificationUi.Contract;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Torderel.CalvaNor.Host;

/// <summary>
/// The host's service registrations, kept apart from the WPF <see cref="App"/> so that they can be
/// built without it.
/// </summary>
internal static class HostServices
{
    internal static void Configure(HostBuilderContext context, IServiceCollection services)
    {
        services.AddTransient<INamedPipeJsonRpcServerFactory, NamedPipeJsonRpcServerFactory>();

        // A group whose section is missing or disabled registers nothing, including its hosted
        // service.
        if (IsServiceEnabled(context.Configuration, SmartCardCredentialUiPluginService.Name))
        {
            services.AddTransient<ISmartCardCredentialUi, SmartCardCredentialUi>();
            services.AddTransient<ISmartCardCredentialUiRpcServer, SmartCardCredentialUiRpcServer>();
            // Each transient RPC server that receives the session manager gets the same single
            // instance.
            services.AddSingleton<ISmartCardCredentialUiSessionManager, SmartCardCredentialUiSessionManager>();
            services.AddHostedService<SmartCardCredentialUiPluginService>();
        }

        if (IsServiceEnabled(context.Configuration, MessageBoxUiPluginService.Name))
        {
            services.AddTransient<IMessageBoxUi, MessageBoxUi>();
            services.AddTransient<IMessageBoxUiRpcServer, MessageBoxUiRpcServer>();
            services.AddHostedService<MessageBoxUiPluginService>();
        }

        if (IsServiceEnabled(context.Configuration, AuthTokenPluginService.Name))
        {
            // AuthenticationTokenService applies the proxy to this client only once, guarded by
            // its own flag, so the client must be a singleton for that setting to hold for all its
            // requests.
            services.AddSingleton<IHttpClientService, HttpClientService>();
            services.AddSingleton<ITmsRestApiService, TmsRestApiService>();
            services.AddSingleton<IAppSettingsAuthTokenService, AppSettingsAuthTokenService>();
            services.AddSingleton<IUserSettingsAuthTokenService, UserSettingsAuthTokenService>();
            // Binds the "AuthenticationTokenServiceOptions" section, which supplies the Authority
            // and AdditionalEndpointBaseAddresses read during token discovery.
            services.AddOptions<AuthenticationTokenServiceOptions>()
                .Bind(context.Configuration.GetSection(nameof(AuthenticationTokenServiceOptions)));
            // As a singleton, every consumer shares one certificate and one pair of access and
            // refresh tokens.
            services.AddSingleton<IAuthenticationTokenService, AuthenticationTokenService>();
            services.AddTransient<INamedPipeCommNetService, NamedPipeCommNetService>();
            services.AddHostedService<AuthTokenPluginService>();
        }
    }

    private static bool IsServiceEnabled(IConfiguration configuration, string serviceName)
    {
        // Reads HostedPlugins:{serviceName}. For a missing section, Get returns null.
        var serviceConfig =
            configuration.GetSection($"HostedPlugins:{serviceName}").Get<ServiceConfig>();

        // A plugin is off unless its section exists and Enabled is true, so a plugin that is
        // absent from the configuration stays off.
        return serviceConfig != null && serviceConfig.Enabled;
    }
}
