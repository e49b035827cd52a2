using System.Windows.Input;

namespace Torderel.CalvaNor.Ui.Styles.Common;

/// <summary>
/// Command that runs an action without parameter; it can always execute.
/// </summary>
public class VoidCommand(Action execute) : ICommand
{
    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => true;

    /// <inheritdoc />
    public void Execute(object? parameter) => execute();
}

/// <summary>
/// Command that runs an action with the command parameter as string; it can always execute.
/// </summary>
public class StringCommand(Action<string> execute) : ICommand
{
    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => true;

    /// <inheritdoc />
    public void Execute(object? parameter) => execute(parameter as string ?? string.Empty);
}
