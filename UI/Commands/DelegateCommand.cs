namespace UI.Commands;

/// <summary>
/// A command made from an action that takes the command parameter, with an optional check whether
/// it may run. WPF asks the check again whenever the command manager requeries.
/// </summary>
public class DelegateCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Func<bool>? canExecute;

    public DelegateCommand(Action<object?> execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute(parameter);
}
