/*
 * Tracks the view model shown in the content area and swaps it by resolving the requested type
 * from the application's service provider. Parameterised navigation passes the arguments to
 * NavigatedTo before the instance becomes current, so ContentViewModelChanged listeners receive an
 * already prepared view model. The event fires only when the resolved instance differs from the
 * current one.
 */
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.App.ViewModels.Common;

public class ViewModelNavigator : IViewModelNavigator, IDisposable
{
    private readonly ILogger<ViewModelNavigator> logger;
    private IBindableBase? contentViewModel;
    private bool isDisposed;
    public ViewModelNavigator(ILogger<ViewModelNavigator> logger)
    {
        this.logger = logger;
        logger.LogInformation("Constructor");
    }

    public void Dispose()
    {
        logger.LogInformation("Dispose");
        // do not change this code, put cleanup code in 'Dispose(bool disposing)' method
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void NavigateTo<T>() where T : IBindableBase
    {
        logger.LogInformation("{0}: {1} without parameter", nameof(NavigateTo), typeof(T));
        // GetRequiredService throws when T is not registered, so the current view model stays
        // unchanged and no event fires.
        ContentViewModel = App.ServiceProvider.GetRequiredService<T>();
    }

    public void NavigateTo<T>(params object[] parameter) where T : INavigatorAwareViewModelBase
    {
        logger.LogInformation("{0}: {1} with parameter: {2}", nameof(NavigateTo), typeof(T), parameter);
        var viewModel = App.ServiceProvider.GetRequiredService<T>();
        viewModel.NavigatedTo(parameter);
        ContentViewModel = viewModel;
    }

    public event EventHandler<IBindableBase>? ContentViewModelChanged;

    public IBindableBase? ContentViewModel
    {
        get => contentViewModel;
        private set
        {
            // Equals compares references unless the view model overrides it. If the container
            // returns the same singleton again, no event is raised, yet the parameterised overload
            // has still called NavigatedTo on it.
            if (!Equals(contentViewModel, value))
            {
                contentViewModel = value;
                // The value is never null here, because both callers pass GetRequiredService
                // results.
                ContentViewModelChanged?.Invoke(this, value!);
            }
        }
    }

    /// <summary>
    /// Only records the disposal; a repeated call returns at the guard.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;
    }
}
