using System.Linq;
using System.Windows;
using QuameRa.Core;
using QuameRa.Core.Util;
using QuameRa.App.ViewModels;

namespace QuameRa.App
{
    /// <summary>
    /// The app's restyled message boxes -- see <see cref="MessageWindow"/>.
    /// Without a running application or its theme, the plain WPF message box is shown instead.
    /// </summary>
    public static class Dialogs
    {
        // Yes/No -- a confirmation or a warning.
        private static readonly string[] YesNo = new[] { "No", "Yes" };

        /// <summary>The one place the stock-dialog fallback is decided -- see <see cref="MessageWindow.Show"/>.</summary>
        private static int Show(MessageKind kind, string heading, string message,
            string? caution, string[] buttons, int defaultButton, int cancelButton)
        {
            var app = System.Windows.Application.Current;
            // The stock box has no caution line, so any caution is appended to the message after a
            // blank line.
            if (app == null
                || !app.Resources.Contains("AccentButton"))     // the theme -- not assumed to still be merged in
                return Fallback(kind, heading, message
                    + (caution == null ? "" : "\n\n" + caution), buttons, defaultButton, cancelButton);

            // Invoke blocks the calling thread until the dialog is answered, then re-enters Show
            // on the UI thread, which checks the theme again.
            if (!app.Dispatcher.CheckAccess())                  // a window must be built on the UI thread
                return app.Dispatcher.Invoke(() =>
                    Show(kind, heading, message, caution, buttons, defaultButton, cancelButton));

            return MessageWindow.Show(kind, heading, message, caution,
                buttons, defaultButton, cancelButton);
        }

        /// <summary>The plain WPF message box.</summary>
        private static int Fallback(MessageKind kind, string heading, string message,
            string[] buttons, int defaultButton, int cancelButton)
        {
            // Kinds not listed here get the question icon.
            var icon = kind is MessageKind.Warning or MessageKind.Problem
                ? MessageBoxImage.Warning
                : kind == MessageKind.Info ? MessageBoxImage.Information : MessageBoxImage.Question;
            // The stock box shows its own captions, so only the number of buttons carries over,
            // not their labels.
            var set = buttons.Length switch
            {
                1 => MessageBoxButton.OK,
                2 => MessageBoxButton.YesNo,
                _ => MessageBoxButton.YesNoCancel,
            };
            var byPosition = buttons.Length == 1
                ? new[] { MessageBoxResult.OK }
                : new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel };

            // Labels are mapped by text first, so {"No", "Yes"} becomes No, Yes and index 1 stays
            // Yes; any other label takes the result of its position.
            var dialogResults = buttons.Select((label, n) => label switch
            {
                "Yes" => MessageBoxResult.Yes,
                "No" => MessageBoxResult.No,
                "Cancel" => MessageBoxResult.Cancel,
                "OK" => MessageBoxResult.OK,
                _ => byPosition[n],
            }).ToArray();

            // The default button is chosen by index into the mapped results, so defaultButton must
            // be a valid index into buttons.
            var result = System.Windows.MessageBox.Show(message, heading, set, icon, dialogResults[defaultButton]);
            var pressed = System.Array.IndexOf(dialogResults, result);
            // A result that matches no button counts as the cancel button.
            return pressed >= 0 ? pressed : cancelButton;
        }

        /// <summary>A confirmation: Yes / No.</summary>
        public static bool Confirm(string message, string? title = null) =>
            Show(MessageKind.Question, title ?? "Please Confirm", message, null, YesNo, 1, 0) == 1;

        /// <summary>A caution: Yes / No, with an optional caution line.</summary>
        public static bool Warn(string message, string? title = null, string? caution = null) =>
            Show(MessageKind.Warning, title ?? "Caution", message, caution, YesNo, 1, 0) == 1;

        /// <summary>
        /// Yes / No / Cancel -- for questions whose answer maps onto two outcomes. Returns <c>null</c> for
        /// Cancel or a closed dialog.
        /// </summary>
        public static bool? YesNoCancel(string message, string? title = null)
        {
            var pressed = Show(MessageKind.Question, title ?? "Please Choose", message, null,
                new[] { "No", "Yes", "Cancel" }, 1, 2);
            // Any other index, including the one a closed dialog returns, becomes null.
            return pressed switch { 0 => false, 1 => true, _ => (bool?)null };
        }

        /// <summary>The escape hatch for a call site that needs other buttons -- returns the index.</summary>
        public static int Choose(MessageKind kind, string heading, string message,
            string? caution, string[] buttons, int defaultButton, int cancelButton) =>
            Show(kind, heading, message, caution, buttons, defaultButton, cancelButton);

        /// <summary>A notice with a single OK button.</summary>
        public static void Info(string message, string? title = null) =>
            Show(MessageKind.Info, title ?? AppInfo.Name, message, null, new[] { "OK" }, 0, 0);

        /// <summary>
        /// A genuine failure -- <see cref="Warn"/>'s cousin for "this went wrong":
        /// single-button OK, no caution line.
        /// </summary>
        public static void Error(string message, string? title = null) =>
            Show(MessageKind.Problem, title ?? "Something Needs Attention", message, null, new[] { "OK" }, 0, 0);
    }

    /// <summary>A named folder.</summary>
    public sealed record FolderPlace(string Name, string Path);

    /// <summary>
    /// One row in the drive list -- a target the user can tick. Label, type, format and space are
    /// captured when the row is built.
    /// </summary>
    public sealed class DriveChoice : ObservableObject
    {
        private bool _isChecked;

        public DriveChoice(string root, string label, string type, string format,
            long total, long free, bool local)
        {
            Root = root;
            // "X:\" becomes "X:".
            Letter = root.TrimEnd('\\');

            var hasLabel = !string.IsNullOrWhiteSpace(label);
            Title = (hasLabel ? label : type) + " (" + Letter + ")";
            Type = type;
            // With a label, Detail is "type · format"; without one the title already shows the
            // type, so only the format remains. Empty parts are dropped.
            Detail = string.Join(" · ",
                new[] { hasLabel ? type : "", format }.Where(s => s.Length > 0));
            IsLocal = local;

            // A total of zero marks a drive that is not ready, which also avoids dividing by zero.
            if (total > 0)
            {
                // With total 500 and free 125, Used is 75.0 and UsedText reads "75% Used".
                Used = 100.0 * (total - free) / total;
                Space = ByteSize.Format(free) + " free of " + ByteSize.Format(total);
                UsedText = $"{Used:0}% Used";
            }
            else
            {
                Space = "Not ready";
                UsedText = "";
            }
        }

        public string Root { get; }          // "X:\"
        public string Letter { get; }       // "X:" -- what the row shows
        public string Title { get; }
        public string Type { get; }
        public string Detail { get; }
        public bool IsLocal { get; }
        public double Used { get; }          // 0-100
        public string Space { get; }
        public string UsedText { get; }
        /// <summary>
        /// UsedText is only non-empty when total was above zero.
        /// </summary>
        public bool IsReady => UsedText.Length > 0;

        public string Glyph => Type switch
        {
            "Network Drive" => "\uE8CE",
            "USB Drive" => "\uE88E",
            _ => "\uEDA2",
        };

        public bool IsChecked
        {
            get => _isChecked;
            set => Set(ref _isChecked, value);
        }
    }
}
