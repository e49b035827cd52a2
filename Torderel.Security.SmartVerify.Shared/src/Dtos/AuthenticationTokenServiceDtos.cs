namespace Torderel.Security.SmartVerify.Shared.Services.AuthenticationTokenServiceDtos;

/// <summary>
/// The "AuthenticationTokenServiceOptions" section of the app settings.
/// </summary>
public class AuthenticationTokenServiceOptions
{
    /// <summary>
    /// The token service's address (OpenID discovery), mapped to the stage by TorderelStaging.
    /// </summary>
    public string Authority { get; set; } = string.Empty;

    /// <summary>
    /// Further base addresses the discovered endpoints may lie under.
    /// </summary>
    public List<string> AdditionalEndpointBaseAddresses { get; set; } = new();
}
