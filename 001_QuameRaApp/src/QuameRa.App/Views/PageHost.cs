using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuameRa.App.Views;

// Keeps one view instance per bound view-model so switching tabs preserves the selection,
// scroll position, and other user state of every page. Views are built on first visit and
// toggled between Visible/Collapsed after that.
public sealed class PageHost : Grid
{
    /// <summary>
    /// Keyed by view-model instance. Entries are never removed, so each visited page keeps its view
    /// for the host's lifetime.
    /// </summary>
    private readonly Dictionary<object, ContentPresenter> _built = [];

    public static readonly DependencyProperty PageProperty =
        DependencyProperty.Register(nameof(Page), typeof(object), typeof(PageHost),
            new PropertyMetadata(null, (d, e) => ((PageHost)d).Show(e.NewValue)));

    public object? Page
    {
        get => GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    private void Show(object? page)
    {
        ContentPresenter? target = null;
        // A null page leaves target null, so the loop below collapses every page.
        if (page is not null && !_built.TryGetValue(page, out target))
        {
            target = new ContentPresenter { Content = page };
            _built[page] = target;
            Children.Add(target);
        }

        foreach (ContentPresenter presenter in _built.Values)
        {
            // Focus is cleared before a focused page collapses, so keyboard focus does not stay
            // inside a hidden view.
            if (!ReferenceEquals(presenter, target) && presenter.IsKeyboardFocusWithin)
                Keyboard.ClearFocus();
            presenter.Visibility = ReferenceEquals(presenter, target)
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
