/*
 * Builds the real host from the shipped settings file, with the same service registrations the
 * application uses. It checks that the plugin services are registered and that the token authority
 * comes from the file.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Torderel.CalvaNor.AuthToken.Contract;
using Torderel.CalvaNor.AuthToken.Services;
using Torderel.CalvaNor.CredentialUi.Contract;
using Torderel.CalvaNor.Host;
using Torderel.CalvaNor.Host.CredentialUiPlugin.Contract;
using Torderel.CalvaNor.Host.NotificationUiPlugin.Contract;

namespace Security.Tests.Host;

public class HostServicesTests
{
    [Fact]
    public void Registrations_FromTheShippedSettings_ValidateAndHoldWhatThePluginsResolve()
    {
        // The settings file is read from the test output directory and must exist; ValidateOnBuild
        // and ValidateScopes make Build throw if a registration cannot be constructed or a scoped
        // service is taken from the root.
        using var host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureHostConfiguration(builder => builder
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.CalvaNorHostNet.json", optional: false, reloadOnChange: false))
            .ConfigureServices(HostServices.Configure)
            .UseDefaultServiceProvider(options => options.ValidateOnBuild = options.ValidateScopes = true)
            .Build();

        // IServiceProviderIsService answers whether a type is registered without constructing it.
        var isService = host.Services.GetRequiredService<IServiceProviderIsService>();
        Assert.All([typeof(ISmartCardCredentialUi), typeof(ISmartCardCredentialUiRpcServer), typeof(IMessageBoxUiRpcServer),
                typeof(IAuthenticationTokenService), typeof(ITmsRestApiService)],
            type => Assert.True(isService.IsService(type), type.Name));
        // This authority value comes from the settings file.
        Assert.Equal("http://127.0.0.1:5080", host.Services.GetRequiredService<IOptions<AuthenticationTokenServiceOptions>>().Value.Authority);
    }
}
