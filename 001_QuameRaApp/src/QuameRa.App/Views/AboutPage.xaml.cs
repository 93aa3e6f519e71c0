/*
 * Code-behind that only loads this control's XAML-defined content when constructed.
 */
using System.Windows;
using System.Windows.Controls;

using QuameRa.Core.About;

namespace QuameRa.App.Views;

public partial class AboutPage : UserControl
{
    public AboutPage()
    {
        InitializeComponent();
    }
}
