using System.Windows.Controls;

namespace QuameRa.App.Views;

/// <summary>The Drive Wiper page: free space or whole drives, how they're erased and set up again, and the drive check.</summary>
public partial class WiperView : UserControl
{
    public WiperView() => InitializeComponent();
}
