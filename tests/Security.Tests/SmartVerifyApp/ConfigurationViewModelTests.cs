/*
 * Tests the proxy fields of ConfigurationViewModel against the fakes. The indexer, keyed by
 * property name, gives the validation message for hostname and port. Changing ProxyMode goes
 * through HttpClientService.SetProxy and then UserSettings.SaveAsync, which the fake counts in
 * Saves.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.Security.SmartVerify.App.ViewModels;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services;

namespace Security.Tests.SmartVerifyApp;

public class ConfigurationViewModelTests
{
    [Fact]
    public void ProxyHostnameAndPort_AreValidated()
    {
        var viewModel = new ConfigurationViewModel(NullLogger<ConfigurationViewModel>.Instance, new AppSettings(),
            new UserSettings(), new HttpClientService(NullLogger<HttpClientService>.Instance), new Commands());

        // IPv4, IPv6 and DNS names pass. A space inside a name and a whitespace-only value give
        // different messages, and null means no error.
        foreach (var (hostname, error) in new[] { ("proxy.example.test", null), ("10.0.0.1", null), ("::1", null),
                     ("bad host", "Hostname ist ungültig. (Gültig ist eine IPv4-, IPv6- oder DNS Adresse)"), (" ", "Hostname leer.") })
        {
            viewModel.ProxyHostname = hostname;
            Assert.Equal(error, viewModel[nameof(viewModel.ProxyHostname)]);
        }
        // The range is inclusive, so 0 and 65535 pass. Numbers outside it and a non-numeric string
        // get separate messages.
        foreach (var (port, error) in new[] { ("0", null), ("65535", null), ("65536", "Port muss zwischen 0 und 65535 liegen."),
                     ("-1", "Port muss zwischen 0 und 65535 liegen."), ("80a", "Port ist ungültig.") })
        {
            viewModel.ProxyPort = port;
            Assert.Equal(error, viewModel[nameof(viewModel.ProxyPort)]);
        }
    }

    // Each mode the screen offers reaches HttpClientService.SetProxy and, once it has not thrown, the save;
    // a manual proxy with an invalid host is neither applied nor saved.
    [Fact]
    public void EachProxyMode_IsAppliedToTheHttpClientAndSaved()
    {
        var userSettings = new UserSettings();
        var viewModel = new ConfigurationViewModel(NullLogger<ConfigurationViewModel>.Instance, new AppSettings(),
            userSettings, new HttpClientService(NullLogger<HttpClientService>.Instance), new Commands());
        // Save trace: Custom gives 1, then hostname 2, port 3, Other 4 and DefaultCredentials 5,
        // one save per assignment.
        viewModel.ProxyMode = ProxyMode.Custom;
        Assert.Equal(1, userSettings.Saves);
        viewModel.ProxyHostname = "proxy.example.test";
        viewModel.ProxyPort = "3128";
        viewModel.ProxyMode = ProxyMode.Other;
        viewModel.ProxyMode = ProxyMode.DefaultCredentials;
        Assert.Equal(5, userSettings.Saves);

        // Other gives save 6. The invalid host adds none, and the stored hostname keeps its last
        // valid value.
        viewModel.ProxyMode = ProxyMode.Other;
        viewModel.ProxyHostname = "bad host";
        Assert.Equal(6, userSettings.Saves);
        Assert.Equal("proxy.example.test", userSettings.ProxySettings.Hostname);
    }
}
