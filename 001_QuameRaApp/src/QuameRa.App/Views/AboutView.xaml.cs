/*
 * Code-behind that only loads this control's XAML-defined content when constructed.
 */
using System.Windows.Controls;

namespace QuameRa.App.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
