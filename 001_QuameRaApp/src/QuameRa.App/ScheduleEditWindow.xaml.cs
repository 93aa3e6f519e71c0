/*
 * Lets the user build or change one cleaning schedule in a modal dialog and hands back the saved
 * copy. The constructor fills the weekday, day-of-month and time pickers and the admin switch from
 * the given schedule, or from a default with Sunday ticked. It wraps each schedulable target in a
 * ScheduleItem inside a ScheduleGroup, so each group tick-box follows its items. Preset buttons go
 * through Pick to reset every item. Save reads the controls into a new schedule, validates it and
 * registers its Windows task, and only then writes it into the settings.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using QuameRa.Core.Cleaning;

using Microsoft.Win32;

namespace QuameRa.App;

/// <summary>
/// One thing a schedule can clean, with a check box beside it.
/// </summary>
public sealed class ScheduleItem : QuameRa.App.ViewModels.ObservableObject
{
	private readonly Action _changed;
	private bool _isChecked;

	public ScheduleItem(CleanTarget target, bool on, Action changed)
	{
		Target = target;
		_isChecked = on;
		_changed = changed;
	}

	public CleanTarget Target { get; }
	public string Name => Target.Name + (Target.RequiresAdmin ? " (Needs Administrator)" : "");
	public string Description => Target.Description;

	public bool IsChecked
	{
		get => _isChecked;
		set { if (Set(ref _isChecked, value)) { _changed(); } }
	}
}

/// <summary>One group of things to clean, with a tick-box that ticks the whole group.</summary>
public sealed class ScheduleGroup : QuameRa.App.ViewModels.ObservableObject
{
	public ScheduleGroup(string name, IEnumerable<CleanTarget> targets, ISet<string> on)
	{
		Name = name;
		// Each item's callback raises AllChecked on this group, so the group tick-box stays in
		// step when single items are ticked.
		Items = targets.Select(t => new ScheduleItem(t, on.Contains(t.Id), () => OnPropertyChanged(nameof(AllChecked)))).ToList();
	}

	public string Name { get; }
	public List<ScheduleItem> Items { get; }

	/// <summary>
	/// True when every item is ticked, null (indeterminate) when some are, and false when none are;
	/// a group with no items reads as true.
	/// </summary>
	public bool? AllChecked
	{
		get
		{
			if (Items.All(i => i.IsChecked))
			{
				return true;
			}

			return Items.Any(i => i.IsChecked) ? new bool?() : false;
		}
		set
		{
			// Both true and null tick every item, and only false clears the whole group.
			bool on = value != false;
			foreach (var i in Items)
			{
				i.IsChecked = on;
			}
		}
	}
}

public partial class ScheduleEditWindow : Window
{
	private readonly CleaningSchedule? _original;
	private readonly List<ScheduleGroup> _groups;
	private CleaningSchedule? _saved;

	private ScheduleEditWindow(IReadOnlyList<CleanTarget> catalog, CleaningSchedule? original)
	{
		_original = original;
		InitializeComponent();
		SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);

		// A new schedule starts from defaults with Sunday preselected; an existing one fills the
		// controls with its own values.
		var s = original ?? new CleaningSchedule { Days = { DayOfWeek.Sunday } };
		Heading.Text = original is null ? "New Schedule" : "Edit Schedule";
		NameBox.Text = s.Name;

		foreach (var day in CleaningSchedule.Week)
		{
			DayButtons.Children.Add(new System.Windows.Controls.Primitives.ToggleButton
			{
				Content = day.ToString()[..3],
				Tag = day,
				IsChecked = s.Days.Contains(day),
				Style = (Style)FindResource("SegmentToggle"),
				ToolTip = day.ToString()
			});
		}

		for (int day = 1; day <= 28; day++)
		{
			DayOfMonthBox.Items.Add(new ComboBoxItem { Content = CleaningSchedule.DayOfMonthText(day), Tag = day });
		}
		DayOfMonthBox.Items.Add(new ComboBoxItem { Content = CleaningSchedule.DayOfMonthText(0), Tag = 0 });
		// First throws unless the stored DayOfMonth matches one of the tags added above, which are
		// 1 to 28 or 0.
		DayOfMonthBox.SelectedItem = DayOfMonthBox.Items.Cast<ComboBoxItem>().First(i => (int)i.Tag == s.DayOfMonth);

		// Every half hour, from midnight.
		for (var time = TimeSpan.Zero; time < TimeSpan.FromDays(1); time += TimeSpan.FromMinutes(30))
		{
			TimeBox.Items.Add(new ComboBoxItem { Content = CleaningSchedule.TimeText(time), Tag = time });
		}
		// There are 48 half-hour slots; if the stored time is not on a slot, index 18 (18 × 30
		// minutes = 9:00) is picked.
		TimeBox.SelectedItem = TimeBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (TimeSpan)i.Tag == s.Time) ?? TimeBox.Items[18]; // 9:00 AM

		(s.Repeat == ScheduleRepeat.Monthly ? MonthlyBox : WeeklyBox).IsChecked = true;

		// Greyed out, not hidden, where there is no administrator to switch to.
		AdminSwitch.IsEnabled = ScheduledCleaning.CanRunAsAdmin;
		// A stored AsAdmin shows as off when running as administrator is not possible here, so
		// saving then stores false.
		AdminSwitch.IsChecked = s.AsAdmin && ScheduledCleaning.CanRunAsAdmin;
		AdminCaption.Text = ScheduledCleaning.CanRunAsAdmin
			? "Also cleans the items that need administrator rights. Off, those items are skipped."
			: Integration.IsInstalled
				? "Items that need administrator rights are skipped. To include them, open QuameRa as administrator first."
				: Integration.IsStore
					? "Items that need administrator rights are skipped. Only the MSI version from the website can run schedules as administrator."
					: "Items that need administrator rights are skipped. Only the installed version can run schedules as administrator.";

		// Ids compare without case, so a stored target id matches a catalog id that differs only
		// in case.
		var on = s.Targets.ToHashSet(StringComparer.OrdinalIgnoreCase);
		_groups = ScheduledCleaning.Schedulable(CleanCatalog.Order(catalog))
			.GroupBy(t => t.Group)
			.Select(g => new ScheduleGroup(g.Key, g, on))
			.ToList();
		Groups.ItemsSource = _groups;
	}

	/// <summary>
	/// Shows the dialog modally and returns the saved schedule, or null when the window was closed
	/// without a successful Save.
	/// </summary>
	public static CleaningSchedule? Edit(Window owner, IReadOnlyList<CleanTarget> catalog, CleaningSchedule? original)
	{
		var window = new ScheduleEditWindow(catalog, original) { Owner = owner };
		window.ShowDialog();
		return window._saved;
	}

	private IEnumerable<ScheduleItem> AllItems => _groups.SelectMany(g => g.Items);

	private void Repeat_Checked(object sender, RoutedEventArgs e)
	{
		// The handler can fire while InitializeComponent is still loading the XAML, before the
		// panels exist.
		if (WeeklyPanel is null)
		{
			return;
		}
		bool weekly = WeeklyBox.IsChecked == true;
		WeeklyPanel.Visibility = weekly ? Visibility.Visible : Visibility.Collapsed;
		MonthlyPanel.Visibility = weekly ? Visibility.Collapsed : Visibility.Visible;
	}

	/// <summary>
	/// Sets every item from the rule, ticking or clearing each one; each real change refreshes its
	/// group's tick-box.
	/// </summary>
	private void Pick(Func<CleanTarget, bool> rule)
	{
		foreach (var item in AllItems)
		{
			item.IsChecked = rule(item.Target);
		}
	}

	private void Basic_Click(object sender, RoutedEventArgs e) => Pick(t => t.EnabledByDefault && !t.Advanced);
	private void Browsers_Click(object sender, RoutedEventArgs e) => Pick(t => !t.Advanced && t.Group != "Windows");
	private void Cleaner_Click(object sender, RoutedEventArgs e)
	{
		// With no stored cleaner selection the set is empty, and every item is cleared.
		var ticked = Settings.Current.CheckedTargets?.ToHashSet() ?? [];
		Pick(t => ticked.Contains(t.Id));
	}

	private void Clear_Click(object sender, RoutedEventArgs e) => Pick(_ => false);

	/// <summary>Checks the schedule, registers its Windows task, keeps it in the settings and closes.</summary>
	private void Save_Click(object sender, RoutedEventArgs e)
	{
		var s = new CleaningSchedule
		{
			Name = NameBox.Text.Trim(),
			Targets = AllItems.Where(i => i.IsChecked).Select(i => i.Target.Id).ToList(),
			Repeat = MonthlyBox.IsChecked == true ? ScheduleRepeat.Monthly : ScheduleRepeat.Weekly,
			Days = DayButtons.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>()
				.Where(b => b.IsChecked == true).Select(b => (DayOfWeek)b.Tag).ToList(),
			DayOfMonth = (int)((ComboBoxItem)DayOfMonthBox.SelectedItem).Tag,
			Time = (TimeSpan)((ComboBoxItem)TimeBox.SelectedItem).Tag,
			AsAdmin = AdminSwitch.IsChecked == true,
		};
		if (_original is not null)
		{
			// The same schedule, so the same task and the same record of its last run.
			s.Id = _original.Id;
			s.LastRunUtc = _original.LastRunUtc;
			s.LastResult = _original.LastResult;
		}
		// On a validation problem the dialog stays open with its inputs, so the user can correct
		// them.
		if (s.Problem() is { } problem)
		{
			Dialogs.Info(problem, Heading.Text);
			return;
		}

		try
		{
			// The task is registered before the settings change; if that fails, the dialog stays
			// open and the settings list is untouched.
			ScheduledCleaning.Register(s);
		}
		catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
		{
			Dialogs.Error("Windows couldn't create the task for this schedule: " + ex.Message, Heading.Text);
			return;
		}

		var schedules = Settings.Current.Schedules;
		// An edited schedule replaces the original at the same index; a new one, or an original no
		// longer in the list, is appended.
		var at = _original is null ? -1 : schedules.IndexOf(_original);
		if (at >= 0)
		{
			schedules[at] = s;
		}
		else
		{
			schedules.Add(s);
		}
		Settings.Current.Save();
		// Set before closing so that Edit returns it.
		_saved = s;
		Close();
	}
}

/// <summary>Chooses a template for each section in the settings list.</summary>
public sealed class SectionTemplateSelector : DataTemplateSelector
{
	public override DataTemplate? SelectTemplate(object item, System.Windows.DependencyObject container)
	{
		if (item is not QuameRa.App.ViewModels.SettingsSection section || container is not FrameworkElement element)
		{
			return null;
		}
		// Sections whose Context is a UIElement share one template; others look up Key plus
		// "Page", and a missing resource gives null.
		var key = section.Context is UIElement ? "ElementPage" : section.Key + "Page";
		return element.TryFindResource(key) as DataTemplate;
	}
}
