/*
 * Supplies WPF binding and command support, plus a display row for the drive optimizer.
 * ObservableObject raises PropertyChanged only when a stored value actually changes. RelayCommand
 * wraps synchronous or async work, disables itself while running and passes exceptions to
 * Dialogs.Error. RelayCommand<T> runs only for parameters of type T. OptimizeRow builds on
 * ObservableObject to show an OptimizeDrive's size, usage and progress, and it keeps drives whose
 * action is NotNeeded unchecked.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using QuameRa.Core.Cleaning;
using QuameRa.Core.Tools;
using QuameRa.Core.Updates;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;
using QuameRa.App.Views;


/// <summary>Property change notification for WPF binding.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // When the value equals the current one, nothing is stored and no event is raised, and
        // false lets callers skip dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}

/// <summary>Command that runs an async operation and is disabled while it runs.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// Set for the whole run of Execute, so CanExecute reports false and the command can't be
    /// started twice at once.
    /// </summary>
    private bool _running;

    public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    { _execute = execute; _canExecute = canExecute; }

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(() => { execute(); return Task.CompletedTask; }, canExecute) { }

    public event EventHandler? CanExecuteChanged
    { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }

    public bool CanExecute(object? parameter)
    {
        if (_running) return false;
        // A predicate that throws counts as disabled instead of throwing into WPF.
        try { return _canExecute?.Invoke() ?? true; }
        catch { return false; }
    }

    /// <summary>
    /// Execute is async void because ICommand.Execute returns void, so exceptions are caught here
    /// rather than left unobserved.
    /// </summary>
    public async void Execute(object? parameter)
    {
        _running = true;
        // Makes WPF re-query CanExecute so bound controls disable right away.
        CommandManager.InvalidateRequerySuggested();
        try { await _execute(); }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
        finally { _running = false; CommandManager.InvalidateRequerySuggested(); }
    }
}

/// <summary>Synchronous command with parameter (used by many view model row actions).</summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    public RelayCommand(Action<T> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged
    { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }

    /// <summary>
    /// A null or differently typed parameter disables the command.
    /// </summary>
    public bool CanExecute(object? parameter) => parameter is T;

    public void Execute(object? parameter)
    {
        if (parameter is not T value) return;
        try { _execute(value); }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
    }
}

/// <summary>View model row for the drive optimizer tool.</summary>
public sealed class OptimizeRow : ObservableObject
{
    private bool _isChecked;
    private string _status;
    private double _percent;

    public OptimizeRow(OptimizeDrive drive)
    {
        Drive = drive;
        _isChecked = CanOptimize;
        _status = CanOptimize ? "Ready" : "Flash drives don't need it";
    }

    public OptimizeDrive Drive { get; }
    public bool CanOptimize => Drive.Action != OptimizeAction.NotNeeded;

    public string Size => ByteSize.Format(Drive.Size);
    /// <summary>
    /// Example: Size 500 and Free 125 gives 100*375/500 = 75%. A zero or negative size gives empty
    /// text, avoiding division by zero.
    /// </summary>
    public string Used => Drive.Size <= 0 ? "" : $"{100.0 * (Drive.Size - Drive.Free) / Drive.Size:0}%";

    public bool IsChecked
    {
        get => _isChecked;
        // A row that can't be optimized never becomes checked, because setting true stores false.
        set => Set(ref _isChecked, value && CanOptimize);
    }

    public string Status { get => _status; set => Set(ref _status, value); }

    public double Percent
    {
        get => _percent;
        // Started is derived from _percent, so it is re-notified only when Percent really changed.
        set { if (Set(ref _percent, value)) OnPropertyChanged(nameof(Started)); }
    }

    public bool Started => _percent > 0;
}
