namespace Torderel.Security.SmartVerify.Shared.Contract;

/// <summary>
/// Tells when the user has not interacted for the configured time.
/// </summary>
public interface IInteractionTimeoutService : IDisposable
{
    event EventHandler<bool> IsTimedOutChanged;

    void NotifyAnUserInteraction();

    void StartTimeoutTimer();
}
