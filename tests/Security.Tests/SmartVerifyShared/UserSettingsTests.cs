/*
 * Checks that user settings survive a save and reload and that EBICS passwords are stored per
 * card. Passwords are encrypted and decrypted through a software card behind the real adapter. The
 * stored entry is looked up under the serial number of the authenticated certificate. Switching
 * the authenticated certificate then shows that another card finds no password.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;
using Torderel.Security.SmartVerify.SmartCard.Contract;

namespace Security.Tests.SmartVerifyShared;

public class UserSettingsTests
{
    [Fact]
    public async Task EbicsPasswords_AreSavedPerCard_AndTheSettingsFileRoundTrips()
    {
        // A new GUID folder keeps test runs apart from each other and from any real settings file.
        var fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "SmartVerify", "UserSettings.json");
        var userSettingsService = NewUserSettingsService(fileName);
        // The file does not exist yet, so loading yields the defaults, among them SystemProxy.
        await userSettingsService.LoadAsync();
        Assert.Equal(ProxyMode.SystemProxy, userSettingsService.ProxySettings.ProxyMode);

        var card = new SoftwareCard();
        ISmartCardServiceAdapter adapter = new SmartCardServiceAdapter(NullLogger<SmartCardServiceAdapter>.Instance, card, new CountingTimeout());
        using var ebicsPasswordService = new EbicsPasswordService(NullLogger<EbicsPasswordService>.Instance, userSettingsService, adapter);
        // Authenticating first gives the password service a current certificate, a copy of
        // card.Certificate, whose serial number keys the saved password.
        await adapter.AuthenticateAsync("1234".ToSecureString());
        await ebicsPasswordService.SavePasswordAsync("EBICS-1", "Hausbank", "geheim".ToSecureString());
        var encryptedPassword = await ebicsPasswordService.GetEncryptedPasswordAsync("EBICS-1");
        Assert.True((await ebicsPasswordService.DecryptPasswordAsync(encryptedPassword)).IsEqualTo("geheim".ToSecureString()));
        // An id with no saved password yields an empty string.
        Assert.Equal(string.Empty, await ebicsPasswordService.GetEncryptedPasswordAsync("EBICS-2"));

        userSettingsService.ProxySettings.ProxyMode = ProxyMode.Other;
        userSettingsService.ProxySettings.Hostname = "proxy.example.test";
        userSettingsService.ProxySettings.Port = 3128;
        userSettingsService.LoggingSettings.LogLevel.Default = "Warning";
        await userSettingsService.SaveAsync();

        var reloaded = NewUserSettingsService(fileName);
        await reloaded.LoadAsync();
        // The test expects Other, set above, to come back as CustomProxy after the save and
        // reload.
        Assert.Equal((ProxyMode.CustomProxy, "proxy.example.test", 3128), (reloaded.ProxySettings.ProxyMode, reloaded.ProxySettings.Hostname, reloaded.ProxySettings.Port));
        Assert.Equal(encryptedPassword, reloaded.SmartCards[card.Certificate.SerialNumber].Passwords.EbicsPasswords.Single().EncryptedPassword);
        // The file is also the app's configuration source for the log level.
        Assert.Equal("Warning", new ConfigurationBuilder().AddJsonFile(fileName).Build()["Logging:LogLevel:Default"]);

        // Another card does not see the first card's password.
        card.NextAuthenticateResponse = new(AuthenticateResponse.ErrorStateEnum.Successful, true, null, new SoftwareCard().Certificate);
        // This login returns a freshly made certificate with a different serial number, so the
        // reloaded settings hold no entry for it and the lookup returns empty.
        await adapter.AuthenticateAsync("1234".ToSecureString());
        Assert.Equal(string.Empty, await new EbicsPasswordService(NullLogger<EbicsPasswordService>.Instance, reloaded, adapter).GetEncryptedPasswordAsync("EBICS-1"));
        // Calling GetDirectoryName twice strips UserSettings.json and then SmartVerify, so the
        // recursive delete removes the whole GUID folder.
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(fileName))!, true);
    }

    /// <summary>
    /// Each call builds an independent service over the same file, so the second instance sees only
    /// what SaveAsync wrote.
    /// </summary>
    private static UserSettingsService NewUserSettingsService(string fileName) =>
        new(NullLogger<UserSettingsService>.Instance, Options.Create(new UserSettingsServiceOptions { FileName = fileName }));
}
