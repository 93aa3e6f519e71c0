/*
 * Code-behind for the document view; it only loads its markup.
 */
using System.Windows.Controls;
using QuameRa.App.ViewModels;
using QuameRa.Core.Tools;

namespace QuameRa.App.Views;

public partial class DocumentView : UserControl
{
    public DocumentView() => InitializeComponent();
}
