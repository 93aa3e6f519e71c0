/*
 * Builds the picker control from its XAML markup, with no further code-behind logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuameRa.App.Views;

public partial class PlacesPicker : UserControl
{
    public PlacesPicker()
    {
        InitializeComponent();
    }
}
