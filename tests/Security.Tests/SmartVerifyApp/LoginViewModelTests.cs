/*
 * Runs LoginViewModel's authenticate command against the fake adapter, once per error state. Every
 * result carries the same exception text. After each run the test reads the validation message
 * shown for Pin and checks that the PIN box was emptied.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.Security.SmartVerify.App.ViewModels;
using Torderel.Security.SmartVerify.Shared.Contract;
using static Torderel.Security.SmartVerify.Shared.Contract.AuthenticateResult;

namespace Security.Tests.SmartVerifyApp;

public class LoginViewModelTests
{
    // The names the adapter sets, each with the text the login screen shows for it.
    [Theory]
    [InlineData(ErrorStateEnum.Successful, null)]
    [InlineData(ErrorStateEnum.NoAuthenticationCertificate, "Es konnte kein passendes Zertifikat im Zertifikatsspeicher gefunden werden.")]
    [InlineData(ErrorStateEnum.MultipleAuthenticationCertificates, "Mehr als ein Zertifikat im Zertifikatsspeicher gefunden.")]
    [InlineData(ErrorStateEnum.WrongKeyContainerName, "Der Containerschlüssel ist nicht ermittelbar.")]
    [InlineData(ErrorStateEnum.SigningError, "Fehler beim Signieren.")]
    [InlineData(ErrorStateEnum.VerificationError, "Fehler beim Verifizieren.")]
    [InlineData(ErrorStateEnum.AuthenticateFailure, "Fehler beim Authentifizieren.")]
    [InlineData(ErrorStateEnum.UserNameFailure, "Nutzername des Zertifikats konnte nicht ermittelt werden.")]
    [InlineData(ErrorStateEnum.Exception, "Die PIN ist falsch.")]
    public async Task Authenticate_ShowsTheMessageOfTheAdapterResult(ErrorStateEnum state, string? message)
    {
        // The exception text goes with every result, but per the data it is shown only for
        // Exception. Each other failure has its own text, and Successful shows none.
        var adapter = new Adapter { Result = new AuthenticateResult(state, "Die PIN ist falsch.") };
        // Empty properties and an empty configuration, so any key the view model reads is absent.
        var context = new HostBuilderContext(new Dictionary<object, object>()) { Configuration = new ConfigurationBuilder().Build() };
        var viewModel = new LoginViewModel(NullLogger<LoginViewModel>.Instance, adapter, new Commands(), context);

        // Awaited directly, so the assertions see the command's finished state.
        await viewModel.AuthenticateCommand.ExecuteAsync();

        Assert.Equal(message, viewModel[nameof(viewModel.Pin)]);
        // The PIN is cleared after every outcome, success included.
        Assert.Equal(0, viewModel.Pin.Length);
    }
}
