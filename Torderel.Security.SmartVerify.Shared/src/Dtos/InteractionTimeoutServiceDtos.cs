namespace Torderel.Security.SmartVerify.Shared.Services.InteractionTimeoutServiceDtos;

/// <summary>
/// The "InteractionTimeoutServiceOptions" section of the app settings.
/// </summary>
public class InteractionTimeoutServiceOptions
{
    /// <summary>
    /// Minutes without interaction after which the user is logged out.
    /// </summary>
    public double InteractionTimeout { get; set; }
}
