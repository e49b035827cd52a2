/*
 * Extends ICommand with a write-only active switch and an execution entry point that can be
 * awaited.
 */
using System.Windows.Input;

namespace Torderel.Security.SmartVerify.App.ViewModels.Commands
{
    public interface IAsyncCommand: ICommand
    {
        bool IsActive { set; }

        Task ExecuteAsync();
    }
}
