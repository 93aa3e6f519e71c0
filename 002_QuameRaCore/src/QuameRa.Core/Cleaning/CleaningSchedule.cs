/*
 * Models a cleaning that the Windows task scheduler runs on its own, as a chosen set of targets
 * with a weekly or monthly repeat and a time of day. Problem checks whether the schedule can be
 * saved, Describe and NextRun turn it into text and a due time, and TaskXml renders it as a task
 * definition. ReadAll and Read load each "Schedule <id>" section of the settings file, and Write
 * stores it back; Read falls back to defaults on bad values rather than failing. Days are always
 * filtered through Week, so text, stored values and XML list them Monday first, whatever order
 * Days holds.
 */
using System.Globalization;
using System.Text;
using QuameRa.Core.Util;

namespace QuameRa.Core.Cleaning;

/// <summary>
///     A cleaning the computer runs itself, on a day and at a time, through a Windows task: the items to clean plus a
///     repeat and a time.
/// </summary>
public sealed class CleaningSchedule
{
    /// <summary>Each schedule has its own section in the settings file, named with this prefix and its id.</summary>
    public const string SectionPrefix = "Schedule ";

    /// <summary>
    /// Days are emitted by filtering Week rather than walking Days, which fixes the order and drops
    /// duplicates: Days [Friday, Monday, Friday] yields Monday then Friday.
    /// </summary>
    public static readonly DayOfWeek[] Week =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    ];

    /// <summary>The day-of-month value that stands for the last day of the month.</summary>
    public const int LastDay = 0;

    /// <summary>Eight hex characters identifying the schedule, also used in its section name.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    public string Name { get; set; } = "";
    public List<string> Targets { get; set; } = [];
    public List<DayOfWeek> Days { get; set; } = [];
    /// <summary>
    /// Holds 1 to 28, or LastDay (0) for the final day of the month; Read clamps a stored 30 down
    /// to 28.
    /// </summary>
    public int DayOfMonth { get; set; } = 1;
    /// <summary>
    /// Stands for a time of day; Read accepts only values under one day.
    /// </summary>
    public TimeSpan Time { get; set; } = new(9, 0, 0);
    public ScheduleRepeat Repeat { get; set; }
    public bool AsAdmin { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public string LastResult { get; set; } = "";
    public string RegisteredFor { get; set; } = "";

    /// <summary>Why a schedule cannot be saved, or null when it can.</summary>
    public string? Problem()
    {
        // Trimming first means a name made only of spaces is rejected.
        if (Name.Trim().Length == 0)
            return "Give the schedule a name.";
        if (Targets.Count == 0)
            return "Tick at least one item to clean.";
        // The checks run in order and only the first failing message is returned; the day list
        // matters only for a weekly repeat.
        if (Repeat == ScheduleRepeat.Weekly && Days.Count == 0)
            return "Pick at least one day of the week.";
        // 0 passes because it is LastDay, while 29 and above are rejected, which matches the clamp
        // in Read.
        return Repeat == ScheduleRepeat.Monthly && DayOfMonth is < 0 or > 28 ? "Pick a day of the month." : null;
    }

    /// <summary>
    /// Adding the span to today's date lets it be formatted as a 12-hour clock time, so 13:30
    /// becomes "1:30 PM".
    /// </summary>
    public static string TimeText(TimeSpan t) => DateTime.Today.Add(t).ToString("h:mm tt", CultureInfo.InvariantCulture);

    public static string DayOfMonthText(int day) => day == LastDay ? "Last Day" : Ordinal(day);

    private static string Ordinal(int n)
    {
        // 11, 12 and 13 take "th" even though they end in 1 to 3, so 11 gives "11th", 112 gives
        // "112th" and 22 gives "22nd".
        var suffix = n % 100 is >= 11 and <= 13 ? "th" : (n % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th",
        };
        return $"{n}{suffix}";
    }

    /// <summary>"Every Monday and Thursday at 9:00 AM", or the month and day the way the picker chose them.</summary>
    public string Describe()
    {
        var at = " at " + TimeText(Time);
        if (Repeat == ScheduleRepeat.Monthly)
            return (DayOfMonth == LastDay ? "Monthly on the last day" : "Monthly on the " + Ordinal(DayOfMonth)) + at;
        var days = Week.Where(Days.Contains).ToList();
        // When all seven days are ticked, the text reads "Every day" instead of a list of names.
        if (days.Count == Week.Length)
            return "Every day" + at;
        var names = days.Select(d => d.ToString()).ToList();
        // A single day stands alone; three days give "Monday, Wednesday and Friday".
        var list = names.Count <= 1
            ? string.Concat(names)
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
        return "Every " + list + at;
    }

    /// <summary>
    ///     When the next run is due after <paramref name="now"/> (local time), or null when none falls within the
    ///     next 400 days.
    /// </summary>
    public DateTime? NextRun(DateTime now)
    {
        // A weekly schedule with no days can never be due, so this returns at once instead of
        // scanning 400 days.
        if (Repeat == ScheduleRepeat.Weekly && Days.Count == 0)
            return null;
        // The scan starts with today and moves forward one day at a time, and 400 days is enough
        // to reach any monthly day.
        for (var day = now.Date; day < now.Date.AddDays(400); day = day.AddDays(1))
        {
            var at = day + Time;
            // Today's slot counts only if it is still ahead: at Wednesday 10:00 with a 9:00
            // Wednesday schedule, the result is the following Wednesday at 9:00.
            if (at <= now)
                continue;
            // Any repeat other than Weekly uses the month rules; the last day is the day whose
            // next day falls in another month, e.g. 30 April.
            var due = Repeat == ScheduleRepeat.Weekly
                ? Days.Contains(day.DayOfWeek)
                : DayOfMonth == LastDay ? day.AddDays(1).Month != day.Month : day.Day == DayOfMonth;
            if (due)
                return at;
        }
        return null;
    }

    /// <summary>
    /// Sections without the prefix are ignored, and sections whose id Read rejects are skipped.
    /// </summary>
    public static IEnumerable<CleaningSchedule> ReadAll(IniFile ini) =>
        ini.SectionNames.Where(n => n.StartsWith(SectionPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(n => Read(ini, n))
            .Where(s => s is not null)
            .Select(s => s!)
            .ToList();

    private static CleaningSchedule? Read(IniFile ini, string section)
    {
        var id = section[SectionPrefix.Length..].Trim();
        // The id must be non-empty and all letters or digits, or the section is skipped.
        if (id.Length == 0 || !id.All(char.IsLetterOrDigit))
            return null;
        var schedule = new CleaningSchedule
        {
            Id = id,
            Name = ini.GetString(section, "Name", ""),
            Targets = Split(ini.Get(section, "Items")).ToList(),
            Repeat = Enum.TryParse(ini.Get(section, "Repeat"), true, out ScheduleRepeat r) ? r : ScheduleRepeat.Weekly,
            Days = Split(ini.Get(section, "Days"))
                .Select(d => Enum.TryParse(d, true, out DayOfWeek w) ? (DayOfWeek?)w : null)
                .Where(d => d is not null).Select(d => d!.Value).Distinct().ToList(),
            DayOfMonth = Math.Clamp(ini.GetInt(section, "DayOfMonth", 1), 0, 28),
            Time = TimeSpan.TryParseExact(ini.Get(section, "Time"), @"hh\:mm", CultureInfo.InvariantCulture, out var t)
                && t < TimeSpan.FromDays(1) ? t : new TimeSpan(9, 0, 0),
            AsAdmin = ini.GetBool(section, "AsAdmin", false),
            LastResult = ini.GetString(section, "LastResult", ""),
            RegisteredFor = ini.GetString(section, "RegisteredFor", ""),
        };
        // LastRunUtc stays null when the value is missing or unparseable, and the stored text is
        // read as UTC.
        if (DateTime.TryParse(ini.Get(section, "LastRunUtc"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var last))
            schedule.LastRunUtc = last;
        return schedule;
    }

    public void Write(IniFile ini)
    {
        // The section name is built exactly as ReadAll looks for it, so a written schedule loads
        // again under the same id.
        var section = SectionPrefix + Id;
        ini.Set(section, "Name", Name.Trim());
        ini.Set(section, "Items", string.Join(",", Targets));
        ini.Set(section, "Repeat", Repeat.ToString());
        ini.Set(section, "Days", string.Join(",", Week.Where(Days.Contains).Select(d => d.ToString())));
        ini.Set(section, "DayOfMonth", DayOfMonth);
        ini.Set(section, "Time", Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture));
        ini.Set(section, "AsAdmin", AsAdmin);
        // A null last run is written as an empty string, which Read's TryParse rejects, so it
        // reads back as null.
        ini.Set(section, "LastRunUtc", LastRunUtc?.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) ?? "");
        ini.Set(section, "LastResult", LastResult);
        ini.Set(section, "RegisteredFor", RegisteredFor);
    }

    /// <summary>
    /// Entries are trimmed and empty ones dropped, so " a, ,b" gives "a" and "b".
    /// </summary>
    private static IEnumerable<string> Split(string? text) =>
        (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>The schedule as a task definition in the task scheduler's own XML format.</summary>
    public string TaskXml(string exe, string arguments, string user, string description, DateTime now)
    {
        // The start is today's date at the scheduled time, written without a time-zone offset.
        var start = (now.Date + Time).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        // A monthly trigger lists every month; the invariant MonthNames array ends with an empty
        // entry, which is filtered out.
        var repeat = Repeat == ScheduleRepeat.Monthly
            ? "<ScheduleByMonth><DaysOfMonth><Day>"
              + (DayOfMonth == LastDay ? "Last" : DayOfMonth.ToString(CultureInfo.InvariantCulture))
              + "</Day></DaysOfMonth><Months>"
              + string.Concat(CultureInfo.InvariantCulture.DateTimeFormat.MonthNames
                    .Where(m => m.Length > 0).Select(m => "<" + m + " />"))
              + "</Months></ScheduleByMonth>"
            : "<ScheduleByWeek><WeeksInterval>1</WeeksInterval><DaysOfWeek>"
              + string.Concat(Week.Where(Days.Contains).Select(d => $"<{d} />"))
              + "</DaysOfWeek></ScheduleByWeek>";
        // Description, user, command and arguments are escaped so characters such as < and &
        // cannot break the XML, and AsAdmin picks the run level.
        return
$@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo><Description>{System.Security.SecurityElement.Escape(description)}</Description></RegistrationInfo>
  <Triggers>
    <CalendarTrigger><StartBoundary>{start}</StartBoundary><Enabled>true</Enabled>{repeat}</CalendarTrigger>
  </Triggers>
  <Principals>
    <Principal id=""Author""><UserId>{System.Security.SecurityElement.Escape(user)}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>{(AsAdmin ? "HighestAvailable" : "LeastPrivilege")}</RunLevel></Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <StartWhenAvailable>true</StartWhenAvailable>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <ExecutionTimeLimit>PT2H</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Actions Context=""Author""><Exec><Command>{System.Security.SecurityElement.Escape(exe)}</Command><Arguments>{System.Security.SecurityElement.Escape(arguments)}</Arguments></Exec></Actions>
</Task>";
    }
}
