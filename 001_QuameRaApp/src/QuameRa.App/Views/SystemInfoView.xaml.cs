using System.Windows.Controls;

namespace QuameRa.App.Views;

/// <summary>The System Information page: the facts about this PC, and the report they are saved in.</summary>
public partial class SystemInfoView : UserControl
{
    public SystemInfoView() => InitializeComponent();
}
