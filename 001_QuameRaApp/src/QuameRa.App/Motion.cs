using System.Windows;
using QuameRa.App.ViewModels;

namespace QuameRa.App;

/// <summary>
/// Whether the app animates: the Animations setting, and Windows' own "animation effects", which
/// turns them off for everyone who asked Windows for less motion.
/// </summary>
public sealed class Motion : ObservableObject
{
    /// <summary>The one instance; bindable, so a view can follow <see cref="Enabled"/>.</summary>
    public static Motion Instance { get; } = new();

    private bool _enabled;

    /// <summary>Animations may play.</summary>
    public bool Enabled { get => _enabled; private set => Set(ref _enabled, value); }

    private Motion()
    {
        Refresh();
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation)) Refresh();
        };
    }

    /// <summary>Reads the setting and Windows' choice again.</summary>
    public void Refresh() => Enabled = Settings.Current.Animations && SystemParameters.ClientAreaAnimation;
}
