using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.App.ViewModels.Commands
{
    /// <summary>
    /// Wraps an async delegate as a WPF command that cannot be re-entered while a previous run is
    /// still awaiting.
    /// </summary>
    public class AsyncCommand: IAsyncCommand
    {
        private readonly Func<bool>? canExecute;
        private readonly Func<Task> execute;
        private readonly ILogger<AsyncCommand> logger;
        private bool isActive;
        private bool isExecuting;

        public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null, bool isActive = true)
        {
            this.execute = execute;
            this.canExecute = canExecute;
            this.isActive = isActive;
            // Resolved from the application's service provider, so a command can only be built
            // after the provider exists.
            logger = App.ServiceProvider.GetRequiredService<ILogger<AsyncCommand>>();
            logger.LogInformation("Constructor");
        }

        /// <summary>
        /// Event which indicates that the command CanExecute returns a new value.
        /// </summary>
        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// Defines a method that determines whether the command can 
        /// execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command. 
        /// If the command does not require data to be passed, 
        /// this object can be set to null.</param>
        /// <returns>True if this command can be executed; otherwise, false.</returns>
        public bool CanExecute(object? parameter)
        {
            // All three conditions must hold: the command is active, no run is in progress, and
            // the optional predicate passes or is absent.
            return isActive &&
                   (!isExecuting) &&
                   (canExecute?.Invoke() ?? true);
        }

        /// <summary>
        /// Changes the active state of the command.
        /// </summary>
        /// <param name="isActive">True if this command is active; otherwise, false.</param>
        public bool IsActive
        {
            set
            {
                if (!Equals(isActive, value))
                {
                    isActive = value;
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public async Task ExecuteAsync()
        {
            // A call made while disabled or already running is silently ignored, not queued.
            if (CanExecute(null))
            {
                try
                {
                    // Setting the flag and raising the event before awaiting lets bound buttons
                    // disable themselves for the whole run.
                    isExecuting = true;
                    RaiseCanExecuteChanged();

                    await execute();
                }
                finally
                {
                    // Runs even when the delegate throws, so a failed run never leaves the command
                    // permanently disabled.
                    isExecuting = false;
                    RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Defines the method to be called when the command is invoked.
        /// </summary>
        /// <param name="parameter">Data used by the command. 
        /// If the command does not require data to be passed, 
        /// this object can be set to null.</param>
        void ICommand.Execute(object? parameter)
        {
            // ICommand.Execute is synchronous, so the run is started fire-and-forget and its
            // faults end up in the logging wrapper below.
            ExecuteCatchAndLogException();
        }

        ~AsyncCommand()
        {
            logger.LogInformation("Destructor");
        }

        private void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// async void is required to start the run from Execute; the catch stops an exception from
        /// reaching the dispatcher and ending the app.
        /// </summary>
        private async void ExecuteCatchAndLogException()
        {
            try
            {
                await ExecuteAsync();
            }
            catch (Exception exception)
            {
                logger.LogCritical("Critical (Exception) - {ExMessage} - on executing the command async.", exception.Message);
            }
        }
    }
}
