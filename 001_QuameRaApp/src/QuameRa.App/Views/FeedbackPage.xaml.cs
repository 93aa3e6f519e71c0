/*
 * Code-behind for the feedback page; it only loads its markup.
 */
using System.Windows.Controls;
using Microsoft.Win32;

namespace QuameRa.App.Views;

public partial class FeedbackPage : UserControl
{
    public FeedbackPage() => InitializeComponent();
}
