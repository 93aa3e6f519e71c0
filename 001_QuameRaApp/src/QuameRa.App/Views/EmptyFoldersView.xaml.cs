/*
 * Code-behind for the empty folders view; it only loads its markup.
 */
using QuameRa.App.ViewModels;
using QuameRa.Core.Tools;
using System.Windows.Controls;

namespace QuameRa.App.Views;

public partial class EmptyFoldersView : UserControl
{
    public EmptyFoldersView() => InitializeComponent();
}
