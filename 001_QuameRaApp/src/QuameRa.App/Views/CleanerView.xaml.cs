/*
 * Code-behind that only loads its XAML and has no handlers.
 */
using System.Windows.Controls;

namespace QuameRa.App.Views;

public partial class CleanerView : UserControl
{
    public CleanerView() => InitializeComponent();
}
