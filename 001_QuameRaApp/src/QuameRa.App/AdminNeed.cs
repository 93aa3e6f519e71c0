/*
 * Describes, per section, what a standard account can't do there and what administrator rights
 * only speed up, so the page can explain itself. A fixed table maps each section's view model type
 * to an AdminNeed; For looks a page up by its exact runtime type, so a type that isn't listed
 * (including a subclass of a listed one) and a null page both give null. The list properties turn
 * each array into the notice's bullet text.
 */
namespace QuameRa.App;

/// <summary>
/// What a section does that a standard (non-administrator) account can't, so a notice at the top
/// of the page can say why instead of buttons greying out with no reason — and point at
/// "Restart as Administrator" either way.
/// </summary>
public sealed record AdminNeed(string[] Needs, string[] Faster)
{
    /// <summary>
    /// Duplicates has an empty Needs, so this is false there and only its Faster list can show.
    /// </summary>
    public bool HasNeeds => Needs.Length > 0;

    /// <summary>
    /// Only the Disk Analyzer and Duplicates entries have a non-empty Faster list; every entry
    /// built with Need has none.
    /// </summary>
    public bool HasFaster => Faster.Length > 0;

    /// <summary>
    /// Text for the "needs administrator" part of the notice; empty when Needs is empty.
    /// </summary>
    public string NeedsList => Bullets(Needs);

    public string FasterList => Bullets(Faster);

    /// <summary>
    /// One bullet per line, joined by newlines with no trailing one: ["A", "B"] gives "•  A\n•  B",
    /// and an empty array gives "".
    /// </summary>
    static string Bullets(string[] lines) => string.Join("\n", lines.Select(l => "•  " + l));

    /// <summary>
    /// Every argument goes into Needs, so Integrity Check's two strings become two bullets of
    /// Needs, and Faster stays empty.
    /// </summary>
    static AdminNeed Need(params string[] needs) => new(needs, []);

    // Disk Analyzer and Duplicates also list what administrator rights make faster.
    static readonly Dictionary<Type, AdminNeed> Pages = new()
    {
        [typeof(ViewModels.SystemInfoViewModel)] = Need("A few details Windows shows only to administrators, such as the TPM and temperatures."),

        [typeof(ViewModels.DiskAnalyzerViewModel)] = new(
            Needs: ["Folders that belong to other users or to Windows, which are left out of the map."],
            Faster: ["Whole NTFS drives are read straight from the drive's file table in seconds, instead of folder by folder."]),

        [typeof(ViewModels.DuplicatesViewModel)] = new(
            Needs: [],
            Faster: ["Whole NTFS drives are listed straight from the drive's file table, instead of folder by folder."]),

        [typeof(ViewModels.BootTimerViewModel)] = Need("Windows' own boot measurement and the slowdowns it noticed."),

        [typeof(ViewModels.ProgramsViewModel)] = Need("Renaming, deleting the entry of, and removing leftovers of programs installed for all users."),
        [typeof(ViewModels.StartupViewModel)] = Need("Changing or removing startup entries and tasks for all users."),

        [typeof(ViewModels.CleanerViewModel)] = Need("Windows temporary files, memory dumps, the Windows Update and Delivery Optimization caches, and Advanced Cleaning's Windows tasks."),
        [typeof(ViewModels.ExtensionsViewModel)] = Need("Turning off or removing Chrome, Edge and Brave extensions, which uses the browsers' policies."),
        [typeof(ViewModels.OptimizeViewModel)] = Need("Defragmenting, trimming and analyzing drives (Windows' own optimizer)."),
        [typeof(ViewModels.IntegrityCheckViewModel)] = Need("Drive File System, Windows Component Store and Windows System Files.", "Drive Health's temperature, wear and error counts."),
        [typeof(ViewModels.RestoreViewModel)] = Need("Listing, creating and deleting restore points, and Point-in-Time Restore."),
        [typeof(ViewModels.DriverCleanerViewModel)] = Need("Removing drivers, restarting in Safe Mode, BitLocker, and letting Windows Update install drivers."),
        [typeof(ViewModels.RegistryViewModel)] = Need("Fixing entries saved for all users (HKEY_LOCAL_MACHINE)."),
        [typeof(ViewModels.ScheduledTasksViewModel)] = Need("Turning on, turning off, deleting and restoring Windows' tasks and tasks that run for all users."),
        [typeof(ViewModels.WiperViewModel)] = Need("Wiping an entire drive, and checking a drive's health (reading every sector, and its error counts).")
    };

    /// <returns>Null when the section doesn't need administrator rights at all.</returns>
    public static AdminNeed? For(object? page) => page is not null && Pages.TryGetValue(page.GetType(), out var need) ? need : null;
}
