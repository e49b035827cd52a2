/*
 * Builds the asynchronous commands used by view models. Each supplied delegate is wrapped so that
 * running the command first reports a user interaction to the timeout service and then awaits the
 * delegate. The three shorter overloads fill in defaults (no canExecute predicate, active) and
 * forward to the four-argument overload, which is the only one that creates an AsyncCommand.
 */
using Torderel.Security.SmartVerify.Shared.Contract;
using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.App.ViewModels.Commands
{
    public class CommandFactory : ICommandFactory
    {
        private readonly IInteractionTimeoutService interactionTimeoutService;
        private readonly ILogger<CommandFactory> logger;

        public CommandFactory(ILogger<CommandFactory> logger, IInteractionTimeoutService interactionTimeoutService)
        {
            this.logger = logger;
            this.interactionTimeoutService = interactionTimeoutService;
            logger.LogInformation("Constructor");
        }

        public IAsyncCommand CreateAsyncCommand(Func<Task> execute)
        {
            return CreateAsyncCommand(execute, null, true);
        }

        public IAsyncCommand CreateAsyncCommand(Func<Task> execute, bool isActive)
        {
            return CreateAsyncCommand(execute, null, isActive);
        }

        public IAsyncCommand CreateAsyncCommand(Func<Task> execute, Func<bool>? canExecute)
        {
            return CreateAsyncCommand(execute, canExecute, true);
        }

        public IAsyncCommand CreateAsyncCommand(Func<Task> execute, Func<bool>? canExecute, bool isActive)
        {
            return new AsyncCommand(
                async () =>
                {
                    // This runs only when AsyncCommand's CanExecute check lets the wrapper start.
                    // The interaction is reported before the delegate's work, even if that work
                    // later throws.
                    interactionTimeoutService.NotifyAnUserInteraction();
                    await execute().ConfigureAwait(true);
                },
                canExecute,
                isActive);
        }

        ~CommandFactory()
        {
            logger.LogInformation("Destructor");
        }
    }
}
