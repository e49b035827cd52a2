/*
 * Overloads for creating asynchronous commands. An omitted canExecute means no extra predicate,
 * and an omitted isActive means the command starts active.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Commands
{
    public interface ICommandFactory
    {
        IAsyncCommand CreateAsyncCommand(Func<Task> execute);

        IAsyncCommand CreateAsyncCommand(Func<Task> execute, bool isActive);

        IAsyncCommand CreateAsyncCommand(Func<Task> execute, Func<bool>? canExecute);

        IAsyncCommand CreateAsyncCommand(Func<Task> execute, Func<bool>? canExecute, bool isActive);
    }
}
