/*
 * Builds the control from its XAML markup; the code-behind adds no other behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuameRa.App.Views;

public partial class OptimizeView : UserControl
{
    public OptimizeView()
    {
        InitializeComponent();
    }
}
