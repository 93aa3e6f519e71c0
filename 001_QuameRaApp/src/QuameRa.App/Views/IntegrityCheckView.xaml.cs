/*
 * Code-behind for the integrity check page. It keeps the details box scrolled to its newest text
 * and passes wheel scrolling from an inner scroller to the page once the inner scroller can't move
 * further.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuameRa.App.Views
{
    public partial class IntegrityCheckView : UserControl
    {
        public IntegrityCheckView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each text change scrolls to the end, keeping the latest output visible.
        /// </summary>
        private void Details_TextChanged(object sender, TextChangedEventArgs e) => ((TextBox)sender).ScrollToEnd();

        private void Inner_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var innerScroller = FindScrollViewer((DependencyObject)sender);
            // A positive delta scrolls up. The inner scroller keeps the wheel while it can still
            // move that way.
            if (innerScroller is not null && (e.Delta > 0 ? innerScroller.VerticalOffset > 0 : innerScroller.VerticalOffset < innerScroller.ScrollableHeight))
            {
                return;
            }
            e.Handled = true;
            // At the inner limit, the wheel is re-raised on Page so the outer content scrolls.
            Page.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent, Source = sender });
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found, or null.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject root)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer scrollViewer)
                {
                    return scrollViewer;
                }
                if (FindScrollViewer(child) is { } found)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
