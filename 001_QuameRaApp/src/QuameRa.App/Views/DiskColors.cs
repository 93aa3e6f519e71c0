/*
 * Draws file kinds as a rounded bar whose segment widths are proportional to their byte counts,
 * and supplies the theme-dependent colour of each kind. Each render records the rectangle of every
 * segment it draws. Mouse moves hit-test against those rectangles to set the two-way HighlightKind
 * and the tooltip, so hovering only works after at least one render. Colours are built lazily into
 * a shared cache. After a theme change the cache is emptied and Changed is raised, and every
 * loaded bar redraws with the new brushes.
 */
using System.Collections;
using System.Windows;
using System.Windows.Media;
using QuameRa.App.ViewModels;
using QuameRa.Core.Tools;

namespace QuameRa.App.Views
{
    /// <summary>
    /// A proportional horizontal bar of file kinds by size.
    /// Hovering a segment shows its name, size and share; assigning <see cref="HighlightKind"/> fades
    /// everything else.
    /// </summary>
    public sealed class KindBarView : FrameworkElement
    {
        /// <summary>
        /// The callback moves the collection-change subscription from the old collection to the new
        /// one, so only the current collection's edits trigger redraws.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(nameof(Items), typeof(System.Collections.IEnumerable), typeof(KindBarView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, static (d, e) =>
        {
            var me = (KindBarView)d;
            if (e.OldValue is System.Collections.Specialized.INotifyCollectionChanged oldCollection) oldCollection.CollectionChanged -= me.Redraw;
            if (e.NewValue is System.Collections.Specialized.INotifyCollectionChanged newCollection) newCollection.CollectionChanged += me.Redraw;
        }));

        public static readonly DependencyProperty HighlightKindProperty = DependencyProperty.Register(nameof(HighlightKind), typeof(FileKind?), typeof(KindBarView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Segment rectangles from the last render, read by OnMouseMove; stays empty when nothing
        /// has a positive size.
        /// </summary>
        private readonly List<(Rect Rect, KindShare Kind)> _parts = new();
        private void Redraw(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => InvalidateVisual();

        public IEnumerable? Items
        {
            get => (IEnumerable?)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        public FileKind? HighlightKind
        {
            get => (FileKind?)GetValue(HighlightKindProperty);
            set => SetValue(HighlightKindProperty, value);
        }

        public KindBarView()
        {
            Height = 14;
            // The static event holds the bar only while it is loaded, and theme changes redraw it.
            Loaded += (_, _) => DiskColors.Changed += InvalidateVisual;
            Unloaded += (_, _) => DiskColors.Changed -= InvalidateVisual;
        }

        protected override void OnRender(DrawingContext dc)
        {
            _parts.Clear();
            var rect = new Rect(0, 0, ActualWidth, ActualHeight);
            // Half the height gives round ends: with the default height of 14 the corner radius is
            // 7.
            var corner = rect.Height / 2;
            // The empty track is drawn even when there are no items; a missing "Line" resource
            // yields a null brush and no fill.
            dc.DrawRoundedRectangle(TryFindResource("Line") as Brush, null, rect, corner, corner);

            // Items that aren't KindShare, and kinds with no bytes, get no segment; null Items
            // gives an empty list.
            var kinds = (Items?.OfType<KindShare>().Where(k => k.Bytes > 0).ToList()) ?? [];
            var total = kinds.Sum(k => k.Bytes);
            // Returning before PushClip keeps the pushes and pops balanced.
            if (total <= 0)
            {
                return;
            }

            // Segments are clipped to the rounded track so the end segments follow its corners;
            // popped after the loop.
            dc.PushClip(new RectangleGeometry(rect, corner, corner));
            double x = 0;
            foreach (var kind in kinds)
            {
                // Floating-point share of the width: on a 300-wide bar, 250 of 1000 bytes gives
                // 75.
                var width = rect.Width * kind.Bytes / total;
                _parts.Add((new Rect(x, 0, width, rect.Height), kind));
                var faded = HighlightKind is { } highlighted && highlighted != kind.Kind;
                if (faded)
                {
                    dc.PushOpacity(0.25);
                }
                // Every segment that stops short of the right edge is drawn 1.5 narrower, leaving
                // a gap that shows the track. For a 300-wide bar, a segment at 0 with width 75 is
                // drawn 73.5 wide, while one ending at 300 keeps its full width. Math.Max keeps
                // slivers from getting a negative width.
                dc.DrawRectangle(DiskColors.Fill(kind.Kind), null, new Rect(x, 0, Math.Max(0, width - (x + width < rect.Width - 0.5 ? 1.5 : 0)), rect.Height));
                if (faded)
                {
                    dc.Pop();
                }
                x += width;
            }
            dc.Pop();
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var position = e.GetPosition(this);
            // When no segment contains the point, the default tuple gives a null Kind, which
            // clears the highlight and tooltip.
            var hovered = _parts.FirstOrDefault(part => part.Rect.Contains(position)).Kind;
            HighlightKind = hovered?.Kind;
            ToolTip = hovered is null ? null : $"{hovered.Name}: {hovered.Size} ({hovered.ShareText})";
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving the bar clears the highlight, which also reaches any two-way binding.
            HighlightKind = null;
        }
    }
    /// <summary>
    /// The colour each kind of file is drawn in, lighter on a dark theme. <see cref="Changed"/> is raised
    /// when the theme changes, so what was drawn can be drawn again.
    /// </summary>
    public static class DiskColors
    {
        // In FileKind's order: archives, documents, music, other, pictures, programs, videos.
        private static readonly string[] Light = ["#8E6C3A", "#2F7ED8", "#D6477A", "#8A8F98", "#2E9E6A", "#7A5AD6", "#E07B24"];
        /// <summary>
        /// Fill indexes these arrays by (int)kind, so both need one entry per FileKind in the same
        /// order.
        /// </summary>
        private static readonly string[] Dark = ["#C49A5C", "#5FA3F0", "#F07AA3", "#A9AEB6", "#4CC28D", "#A08AF0", "#F5A05A"];
        /// <summary>
        /// Null means the brushes are rebuilt on the next Fill call.
        /// </summary>
        private static Brush[]? _fills;

        /// <summary>
        /// The cache is emptied before Changed is raised, so handlers that redraw get brushes for
        /// the new theme.
        /// </summary>
        static DiskColors() => ThemeManager.Applied += () =>
        {
            _fills = null;
            Changed?.Invoke();
        };

        /// <summary>Raised after a theme change.</summary>
        public static event Action? Changed;

        public static Brush Fill(FileKind kind) => (_fills ??= Build())[(int)kind];

        private static Brush[] Build()
        {
            return (ThemeManager.IsDark ? Dark : Light).Select(hex =>
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                // Frozen brushes can't be modified through the shared cached array.
                brush.Freeze();
                return (Brush)brush;
            }).ToArray();
        }
    }
}
