/*
 * Lists the saved schedules, sorted by name, and lets the user add, edit, run or delete them. Each
 * change goes through the settings list, and then Load rebuilds the rows and tries to reselect the
 * affected schedule. Adding and editing open ScheduleEditWindow, and deleting removes the Windows
 * task before the settings entry.
 */
using System.Windows;
using System.Windows.Controls;

using QuameRa.Core.Cleaning;

namespace QuameRa.App;

/// <summary>One line in the list.</summary>
public sealed class ScheduleRow
{
	public ScheduleRow(CleaningSchedule s) => Schedule = s;

	public CleaningSchedule Schedule { get; }

	public string Name => Schedule.Name;
	public string When => Schedule.Describe() + (Schedule.AsAdmin ? " (as administrator)" : "");
	public int Items => Schedule.Targets.Count;
	/// <summary>
	/// Blank when NextRun gives no time.
	/// </summary>
	public string NextRun => Schedule.NextRun(DateTime.Now) is { } next ? next.ToString("ddd d MMM, h:mm tt") : "";
	public string LastRun => Schedule.LastRunUtc is { } last ? $"{last.ToLocalTime():d MMM, h:mm tt}: {Schedule.LastResult}" : "Not yet";
}

/// <summary>
/// The schedules that QuameRa runs for you. Each one is a Windows task,
/// and removing one removes the task.
/// </summary>
public partial class ScheduleWindow : Window
{
	private readonly IReadOnlyList<CleanTarget> _catalog;

	public ScheduleWindow(IReadOnlyList<CleanTarget> catalog)
	{
		_catalog = catalog;
		InitializeComponent();
		Owner = Application.Current.MainWindow;
		SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
		Load();
	}

	private void Load(CleaningSchedule? select = null)
	{
		var rows = Settings.Current.Schedules.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).Select(s => new ScheduleRow(s)).ToList();
		Grid.ItemsSource = rows;
		// Falls back to the first row when the wanted schedule is absent or none was given; with
		// no rows, nothing is selected and the empty message shows.
		Grid.SelectedItem = rows.FirstOrDefault(r => r.Schedule == select) ?? rows.FirstOrDefault();
		Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private CleaningSchedule? Selected => (Grid.SelectedItem as ScheduleRow)?.Schedule;

	private void New_Click(object sender, RoutedEventArgs e)
	{
		var saved = ScheduleEditWindow.Edit(this, _catalog, null);
		// Null means the dialog was closed without saving, so the list is left as it is.
		if (saved is not null)
		{
			Load(saved);
		}
	}

	private void Edit_Click(object sender, RoutedEventArgs e)
	{
		if (Selected is { } s)
		{
			var saved = ScheduleEditWindow.Edit(this, _catalog, s);
			if (saved is not null)
			{
				Load(saved);
			}
		}
	}

	private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Edit_Click(sender, e);

	private async void RunNow_Click(object sender, RoutedEventArgs e)
	{
		if (Selected is not { } s)
		{
			return;
		}
		if (!Dialogs.Confirm($"Run '{s.Name}' now? It cleans its {TargetRun.Plural(s.Targets.Count, "item")} without asking again.", "Run Now"))
		{
			return;
		}

		// The window is disabled and shows a wait cursor while the run works on a pool thread;
		// finally restores both even if Run throws.
		IsEnabled = false;
		Cursor = System.Windows.Input.Cursors.Wait;
		try
		{
			var summary = await System.Threading.Tasks.Task.Run(() => ScheduledCleaning.Run(s.Id));
			// Reloading refreshes the row's last-run and next-run text and tries to keep s
			// selected.
			Load(s);
			Dialogs.Info($"'{s.Name}' finished: {summary}.", "Run Now");
		}
		finally
		{
			IsEnabled = true;
			Cursor = null;
		}
	}

	private void Delete_Click(object sender, RoutedEventArgs e)
	{
		if (Selected is not { } s)
		{
			return;
		}
		if (Dialogs.Confirm("Delete the schedule '" + s.Name + "'? Its Windows task is deleted too. Nothing that was cleaned is affected.", "Delete Schedule"))
		{
			try
			{
				// A failure to remove the task is ignored, so the schedule still leaves the
				// settings.
				ScheduledCleaning.Unregister(s);
			}
			catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
			{
				// A schedule Windows no longer knows about is still worth removing here.
			}
			Settings.Current.Schedules.Remove(s);
			Settings.Current.Save();
			Load();
		}
	}

	private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
