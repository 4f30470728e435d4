using System.Windows.Input;

namespace Vellaren.Commands;

/// <summary>
/// ICommand that runs a delegate; WPF asks CanExecute again whenever it re-queries its commands.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _executar;
    private readonly Func<bool>?     _podeExecutar;

    public RelayCommand(Action<object?> executar, Func<bool>? podeExecutar = null)
    {
        _executar     = executar;
        _podeExecutar = podeExecutar;
    }

    /// <summary>
    /// An async lambda lands here as async void, so it must catch its own failures.
    /// </summary>
    public RelayCommand(Action executar, Func<bool>? podeExecutar = null)
        : this(_ => executar(), podeExecutar)
    {
    }

    public event EventHandler? CanExecuteChanged
    {
        add    => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _podeExecutar?.Invoke() ?? true;

    public void Execute(object? parameter) => _executar(parameter);
}
