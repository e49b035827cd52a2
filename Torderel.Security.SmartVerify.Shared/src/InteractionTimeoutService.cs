/*
 * Tracks user inactivity with a DispatcherTimer. The service starts in the timed-out state.
 * StartTimeoutTimer clears that state and starts the countdown, and each reported interaction
 * restarts the countdown. When the timer ticks, the service enters the timed-out state and stops
 * the timer.
 */
using System;
using System.Windows.Threading;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.InteractionTimeoutServiceDtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torderel.Security.SmartVerify.Shared.Services;
public class InteractionTimeoutService : IInteractionTimeoutService {
  private readonly DispatcherTimer expiredTimer;
  private readonly ILogger<InteractionTimeoutService> logger;
  private bool isDisposed;
  private bool isTimedOut;

  public InteractionTimeoutService(ILogger<InteractionTimeoutService> logger,
    IOptions<InteractionTimeoutServiceOptions> options) {
    if (options == null) {
      throw new ArgumentNullException(nameof(options));
    }

    this.logger = logger;

    // The initial true assignment below raises no IsTimedOutChanged, because no handler can be
    // attached yet.
    this.logger.LogInformation("Constructor");

    // Initially we don't want the UI to go into the interactive mode.
    IsTimedOut = true;

    expiredTimer = new DispatcherTimer {
      Interval = TimeSpan.FromMinutes(options.Value.InteractionTimeout)
    };
    expiredTimer.Tick += OnExpiredTimerTick;
  }

  public event EventHandler<bool> IsTimedOutChanged;

  public void Dispose() {
    logger.LogInformation("Dispose");

    Dispose(disposing: true);
    GC.SuppressFinalize(this);
  }

  public void NotifyAnUserInteraction() {
    logger.LogInformation("NotifyAnUserInteraction");

    // Don't start the timer if a operation has timed out.
    if (!IsTimedOut) {
      // Stopping and then starting the timer resets the countdown to the full interval.
      expiredTimer.Stop();
      expiredTimer.Start();
    }
  }

  public void StartTimeoutTimer() {
    logger.LogInformation("StartTimeoutTimer");

    IsTimedOut = false;
    expiredTimer.Start();
  }

  public bool IsTimedOut {
    get => isTimedOut;
    private set {
      // The event fires only when the value actually changes.
      if (!Equals(isTimedOut, value)) {
        isTimedOut = value;
        IsTimedOutChanged?.Invoke(this, value);
      }
    }
  }

  protected virtual void Dispose(bool disposing) {
    if (disposing && !isDisposed) {
      // dispose managed state (managed objects)
      expiredTimer.Stop();
      // Detaching the handler means a tick can no longer change the state after disposal.
      expiredTimer.Tick -= OnExpiredTimerTick;

      isDisposed = true;
    }
  }

  private void OnExpiredTimerTick(object sender, EventArgs e) {
    IsTimedOut = true;
    // Once stopped, the timer is only restarted by StartTimeoutTimer, because
    // NotifyAnUserInteraction does nothing while the service is timed out.
    expiredTimer.Stop();
  }
}
