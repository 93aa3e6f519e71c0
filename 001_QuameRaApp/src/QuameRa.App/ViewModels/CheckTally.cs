using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;

namespace QuameRa.App.ViewModels;

/// <summary>Tracks how many rows of a collection are switched on.</summary>
/// <remarks>
/// The count is updated when a row's own flag changes or when rows come and go,
/// so the UI reads a plain number instead of counting the rows each time.
/// </remarks>
public sealed class CheckTally<T> where T : class, INotifyPropertyChanged
{
    /// <summary>
    /// Rows are keyed by reference, so two rows that compare equal are still tracked and counted
    /// apart.
    /// </summary>
    private readonly Dictionary<T, bool> _rows = new(ReferenceEqualityComparer.Instance);
    private readonly ObservableCollection<T> _list;
    private readonly Func<T, bool> _isChecked;
    private readonly string _property;
    private readonly Action _changed;
    private int _bulk;
    private bool _pending;

    public CheckTally(ObservableCollection<T> list, Func<T, bool> isChecked, string property, Action changed)
    {
        _list = list;
        _isChecked = isChecked;
        _property = property;
        _changed = changed;

        list.CollectionChanged += ListChanged;
        // Counts the rows already present without calling back, since the count is only being set
        // up.
        Recount(false);
    }

    public int Count => _rows.Count;
    public int Checked { get; private set; }

    /// <summary>
    /// True when every switch is on, false when none are, otherwise null. That is
    /// the state a header's check box shows, which is what needs it.
    /// </summary>
    public bool? State => Count > 0 && Checked == Count ? true : Checked > 0 ? null : false;

    /// <summary>
    /// Applies a change of the whole selection in one pass, raising the header's
    /// notification once rather than once per row.
    /// </summary>
    public void Bulk(Action change)
    {
        _bulk += 1;

        try
        {
            change();
        }
        finally
        {
            // One re-evaluation, not one per row.
            _bulk -= 1;
            // Bulk calls can nest, and only the outermost one raises, and only if something
            // changed inside.
            if (_bulk == 0 && _pending)
            {
                Notify();
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private void ListChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Replace:
                // Old rows go before new ones, so a row replaced by itself is read again. Move
                // needs nothing, since it changes neither the rows nor their flags.
                foreach (T row in e.OldItems ?? Array.Empty<T>()) Untrack(row);
                foreach (T row in e.NewItems ?? Array.Empty<T>()) Track(row);
                Notify();
                break;

            // Rather than guessing at which rows went, count again.
            case NotifyCollectionChangedAction.Reset:
                Recount(true);
                break;
        }
    }

    private void Recount(bool notify)
    {
        // Copied first because Untrack removes keys from the dictionary being walked.
        foreach (var row in _rows.Keys.ToList()) Untrack(row);
        foreach (var row in _list) Track(row);
        if (notify) Notify();
    }

    private void Track(T row)
    {
        // A row in the list twice is counted once, so Count is distinct rows, not the list's
        // length.
        if (_rows.ContainsKey(row)) return;

        var on = _isChecked(row);
        _rows[row] = on;
        if (on) Checked += 1;
        row.PropertyChanged += RowChanged;
    }

    private void Untrack(T row)
    {
        if (!_rows.Remove(row, out var was)) return;

        if (was) Checked -= 1;
        row.PropertyChanged -= RowChanged;
    }

    private void RowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events from rows that are no longer tracked, or for other properties, are ignored.
        if (e.PropertyName != _property || sender is not T row
            || !_rows.TryGetValue(row, out var was)) return;

        var now = _isChecked(row);
        // The stored flag makes repeated events for an unchanged value cost nothing.
        if (now == was) return;

        _rows[row] = now;
        Checked += now ? 1 : -1;
        Notify();
    }

    /// <summary>Tells the header the count changed, now, or once the bulk change has finished.</summary>
    private void Notify()
    {
        if (_bulk > 0)
        {
            _pending = true;
            return;
        }
        // Cleared before the callback, so a callback that changes rows again starts fresh.
        _pending = false;

        _changed();
    }
}
