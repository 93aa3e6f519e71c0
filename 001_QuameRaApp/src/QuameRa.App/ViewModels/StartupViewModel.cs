using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using System.Windows.Input;
using QuameRa.Core.Startup;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed class StartupViewModel: ObservableObject, ILoadOnFirstVisit
{
    private ScheduledTaskItem? _selectedTask;
    private bool _loaded;
    private StartupItemViewModel? _selected;

    /// <summary>
    /// The scheduled tasks that start a program when you sign in or when Windows starts.
    /// </summary>
    public ObservableCollection<ScheduledTaskItem> StartupTasks { get; }=[];

    /// <summary>
    /// The task rows the page's toolbar and right-click menu act on.
    /// </summary>
    public IReadOnlyList<ScheduledTaskItem> HighlightedTasks { get; set; }=[];

    private string _tasksSummary="Reading scheduled tasks...";
public IReadOnlyList<StartupItemViewModel> Highlighted{get;set;}=[];
    private string _filter="";
    public ObservableCollection<StartupItemViewModel> Items { get; } = new();

    public StartupViewModel()
    {
        // The default view is the one the list binds to, so the filter here decides which rows are
        // shown.
        View=CollectionViewSource.GetDefaultView(Items);
        View.Filter=o=>o is StartupItemViewModel item&&item.Matches(Filter);
        RefreshCommand=new RelayCommand(Refresh);
        // Picked() rebuilds the list on every requery. It covers ticked rows first, highlighted
        // rows otherwise.
        DeleteCommand=new RelayCommand(Delete,()=>Picked().Count>0);
        EnableSelectedCommand=new RelayCommand(()=>SetPicked(true),()=>Picked().Any(item=>!item.Enabled));
        EnableRowCommand=new RelayCommand(()=>SetRows(true),()=>Highlighted.Any(item=>!item.Enabled));
        DisableRowCommand=new RelayCommand(()=>SetRows(false),()=>Highlighted.Any(item=>item.Enabled));
        RemoveRowCommand=new RelayCommand(()=>Remove(Highlighted.ToList()),()=>Highlighted.Count>0);
        DisableSelectedCommand=new RelayCommand(()=>SetPicked(false),()=>Picked().Any(item=>item.Enabled));
        AddCommand=new RelayCommand(Add);
        HistoryCommand=new RelayCommand(()=>{if(StartupHistoryWindow.Show(null)) Refresh(); });
        TaskOnCommand=new RelayCommand(()=>SetTask(true),()=>HighlightedTasks.Any(t=>!t.Enabled));
        TaskOffCommand=new RelayCommand(()=>SetTask(false),()=>HighlightedTasks.Any(t=>t.Enabled));
        TaskDeleteCommand=new RelayCommand(DeleteTask,()=>HighlightedTasks.Count>0);
        // Does nothing if the running application isn't App.
        OpenTasksCommand=new RelayCommand(()=>(System.Windows.Application.Current as App)?.ShowPage("tasks"));
    }

    public ScheduledTaskItem? SelectedTask { get => _selectedTask; set => Set(ref _selectedTask,value); }

    public bool ShowTasks
    {
        get => Settings.Current.ShowStartupTasks;
        set
        {
            // Setting the same value neither saves the settings nor raises a notification.
            if(Settings.Current.ShowStartupTasks==value) return;
            Settings.Current.ShowStartupTasks=value;
            Settings.Current.Save();
            OnPropertyChanged(nameof(ShowTasks));
        }
    }

    public string TasksSummary { get => _tasksSummary; private set => Set(ref _tasksSummary,value); }

    public ICommand TaskOnCommand { get; }
    public ICommand TaskOffCommand { get; }
    public ICommand TaskDeleteCommand { get; }
    public ICommand OpenTasksCommand { get; }

    private void LoadTasks()
    {
        // Cleared first, so a failed read leaves an empty list with the message.
        StartupTasks.Clear();
        List<ScheduledTaskItem> all;
        try { all=ScheduledTaskTools.ReadAll(); }
        catch(Exception ex) when(ScheduledTasksViewModel.IsSchedulerError(ex))
        {
            TasksSummary="Scheduled tasks couldn't be read on this PC.";
            return;
        }
        // Only tasks that count as startup tasks are listed and recorded in the history.
        foreach(var task in all.Where(StartupHistoryStore.IsStartupTask)) StartupTasks.Add(task);
        StartupHistoryStore.RecordTasks(StartupTasks);
        TasksSummary=StartupTasks.Count==0
            ?"No scheduled tasks start a program when you sign in or when Windows starts."
            :$"{StartupTasks.Count} scheduled task{(StartupTasks.Count==1?"":"s")} start{(StartupTasks.Count==1?"s":"")} a program when you sign in "
              +"or when Windows starts. These come from Windows Task Scheduler, not from a startup entry, so removing a program's startup entry doesn't stop them. "
              +"Turning a task off is reversible; Delete backs it up first.";
        // Icons are loaded only for rows that have a program path and no icon yet.
        FileIcons.LoadInto(StartupTasks.Where(i=>i.NoIcon&&i.HasProgram).ToList(),i=>i.ProgramPath,(i,icon)=>i.Icon=icon);
    }

    private void SetTask(bool enabled)
    {
        // Only tasks whose state differs are tried. Count runs every attempt even after a failure,
        // so at most one prompt appears.
        if(HighlightedTasks.Where(t=>t.Enabled!=enabled).Count(t=>!t.TrySetEnabled(enabled))>0)
            Elevation.OfferRestart("Changing this task needs administrator rights.");
    }

    private void DeleteTask()
    {
        var highlighted=HighlightedTasks.ToList();
        if(highlighted.Count==0) return;
        string noun=highlighted.Count==1
            ?$"the scheduled task '{highlighted[0].Name}'"
            :$"these {highlighted.Count} scheduled tasks";
        // Cancelling the warning stops everything. The password note is added only when a selected
        // task uses a saved password.
        if(!Dialogs.Warn($"Delete {noun}?\n\nBrinetec Cleaner backs them up first, and you can put them back from "
                         +"Tools > Scheduled Tasks > Restore. Turning them off instead is reversible.","Delete Scheduled Task",
            highlighted.Any(t=>t.UsesPassword)
                ? "Windows never gives out a task's saved password, so backing up a password-protected task may fail, and it may not be possible to restore it from the backup. "
                  +"QuameRa can't put these back itself; Task Scheduler's Import Task can, if you type the account's password again."
                : null)) return;
        // Delete returns text only on failure. OfType drops the nulls, and every task is
        // attempted.
        var failures=highlighted.Select(ScheduledTaskTools.Delete).OfType<string>().ToList();
        if(failures.Count > 0) Dialogs.Error(string.Join("\n\n",failures));
        // Reloaded from the scheduler, so the list shows what actually remains.
        LoadTasks();
    }

    /// <summary>Fills the page only the first time it's opened, so startup pays nothing for it.</summary>
    public void EnsureLoaded()
    {
        if(_loaded) return;
        _loaded=true;
        LoadFirstTime();
    }
    /// <summary>
    /// The read runs off the UI thread. Fill runs after the await, back on the UI thread.
    /// </summary>
    private async void LoadFirstTime()=>Fill(await Task.Run(StartupManager.List));

    public ICommand RefreshCommand { get; }
    public ICommand DeleteCommand { get; }
    /// <summary>Turns on the picked entries: every ticked entry when any carries a tick, every highlighted one when nothing does.</summary>
    public ICommand EnableSelectedCommand { get; }
    /// <summary>Adds a program to start when you sign in.</summary>
    public ICommand AddCommand { get; }
    /// <summary>Opens the startup history, and refreshes the list when it reports a change.</summary>
    public ICommand HistoryCommand { get; }
    private void Add()
    {
        var added=AddStartupWindow.Ask();
        if(added==null) return;
        Refresh();
        Selected=Items.FirstOrDefault(i=>string.Equals(i.Name,added,StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>Turns off the picked entries.</summary>
    public ICommand DisableSelectedCommand { get; }
    /// <summary>Turns on every row in the highlighted set, ticked or not: the right-click menu acts on what it was opened on.</summary>
    public ICommand EnableRowCommand { get; }
    /// <summary>Turns off every row in the highlighted set.</summary>
    public ICommand DisableRowCommand { get; }
    public ICommand RemoveRowCommand { get; }
    private void SetRows(bool enabled)=>SetAll(Highlighted,enabled);
    /// <summary>The state of the tick column's header tick: on when every visible entry carries one, off when none does, and nothing (the dash) when only some do. Setting it ticks or clears everything showing.</summary>
    public bool? AllChecked
    {
        get
        {
            // Only rows the filter shows are counted. An empty view gives false.
            var shown=View.Cast<StartupItemViewModel>().ToList();
            if(shown.Count>0&&shown.All(i=>i.IsChecked)) return true;
            return shown.Any(i=>i.IsChecked)? null: false;
        }
        set
        {
            // Unlike the drive list, null here ticks everything. Only false clears.
            bool ticked=value!=false;
            foreach(var item in View.Cast<StartupItemViewModel>().ToList()) item.IsChecked=ticked;
        }
    }
    public ICollectionView View { get; }
    /// <summary>The find bar: typing into it narrows the list to the entries whose name, command, or location contains what was typed.</summary>
    public string Filter
    {
        get => _filter;
        // The set of visible rows changed, so the header tick state must be recomputed.
        set { if(Set(ref _filter,value)){ View.Refresh(); OnPropertyChanged(nameof(AllChecked)); } }
    }
    /// <summary>The ticked entries, or, failing any, the highlighted ones: every startup verb asks the same question.</summary>
    private List<StartupItemViewModel> Picked()
    {
        var ticked=Items.Where(i=>i.IsChecked).ToList();
        // A copy, so later changes to Highlighted don't alter it.
        return ticked.Count>0? ticked: [..Highlighted];
    }
    private void SetPicked(bool enabled)=>SetAll(Picked(),enabled);
    private static void SetAll(IEnumerable<StartupItemViewModel> items,bool enabled)
    {
        // Every item is attempted, and one prompt reports how many were refused.
        int refused=items.ToList().Count(item=>!item.TrySetEnabled(enabled));
        // 1 gives "1 entry needs" and 3 gives "3 entries need".
        if(refused>0) Elevation.OfferRestart($"{refused} entr{(refused==1? "y needs": "ies need")} administrator rights to change.");
    }
    /// <summary>The entry the list shows as selected.</summary>
    public StartupItemViewModel? Selected { get => _selected; set => Set(ref _selected,value); }

    /// <summary>
    /// Reads the startup locations again and lists what they hold.
    /// </summary>
    private void Refresh()=>Fill(StartupManager.List());

    private void Fill(List<StartupItem> list)
    {
        Items.Clear();
        // Recorded in the history before the rows are built.
        StartupHistoryStore.Record(list);
        foreach(var item in list)
        {
            var vm=new StartupItemViewModel(item);
            vm.PropertyChanged+=(_,e)=>{if(e.PropertyName==nameof(StartupItemViewModel.IsChecked)) OnPropertyChanged(nameof(AllChecked)); };
            Items.Add(vm);
        }
        OnPropertyChanged(nameof(AllChecked));
        FileIcons.LoadInto(Items.ToList(),i=>FileIcons.ProgramOf(i.Command),(i,icon)=>i.Icon=icon);
        // The scheduled tasks load afterwards, at background priority.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(LoadTasks),System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Removes every ticked entry, or failing any, every highlighted one.
    /// </summary>
    private void Delete()=>Remove(Picked());

    /// <summary>
    /// Removes the given entries after one confirmation, backing each up first and dropping the rows that removed cleanly.
    /// </summary>
    private void Remove(List<StartupItemViewModel> picked)
    {
        if(picked.Count==0) return;
        string what=picked.Count==1?$"'{picked[0].Name}'":$"{picked.Count} entries";
        // Removing these again is a fight the entry loses more often than not: the program writes it back at every start.
        var returned=picked.Where(p=>p.Returned!=null).ToList();
        if(returned.Count>0)
        {
            string names=string.Join("\n",returned.Select(r=>$"• {r.Name} (came back {Times(r.Returned!.TimesReturned)})"));
            var answer=Dialogs.Choose(MessageKind.Question,"This Came Back Before",
                "These came back after they were removed:\n\n"+names+
                "\n\nThe program most likely puts its entry back when it starts or updates, so removing it again probably won't last."+
                "\n\nTo stop it for good, open the program and turn off its own startup setting (often called \"Start with Windows\", "+
                "\"Launch at startup\" or \"Open at login\"). Or turn the entry off here: that keeps the entry but stops it starting, and "+
                "programs leave that switch alone.",null,["Cancel","Remove Anyway","Turn Off Instead"],2,0);
            // 0 is Cancel, 1 is Remove Anyway and 2 is Turn Off Instead.
            if(answer==0) return;
            if(answer==2)
            {
                SetAll(returned,false);
                // Entries that were turned off drop out of the removal. If none remain, nothing is
                // confirmed, and the wording is rebuilt for the rest.
                picked=picked.Except(returned).ToList();
                if(picked.Count==0) return;
                what=picked.Count==1?$"'{picked[0].Name}'":$"{picked.Count} entries";
            }
        }
        if(!Dialogs.Confirm($"Remove {what} from startup?\n\nTip: turning an entry off is reversible; removing deletes it. QuameRa backs it up first "+
            "(registry entries to a .reg file, shortcuts to the Recycle Bin), and you can put it back from History.\n\n"+
            "If the program has its own \"Start with Windows\" setting, turn that off in the program too, or it may put the entry back the "+
            "next time it starts or updates.")) return;
        int refused=0,failed=0;
        // Refusals and I/O failures are counted and reported once after the loop. Any other
        // exception ends the loop, leaving later entries untried.
        foreach(var item in picked)
        {
            try
            {
                var backup=StartupManager.Delete(item.Item);
                StartupHistoryStore.Removed(item.Item,backup);
                ActivityLog.Write("Startup","Removed '"+item.Name+"'. Backup: "+backup);
                // The row goes only after the delete and history record succeed, so entries that
                // failed stay listed.
                Items.Remove(item);
            }
            catch(Exception ex) when(ex is UnauthorizedAccessException or System.Security.SecurityException) { refused++; }
            catch(Exception ex) when(ex is IOException or OperationCanceledException)
            {
                ActivityLog.Write("Startup","Couldn't remove '"+item.Name+"': "+ex.Message);
                failed++;
            }
        }
        OnPropertyChanged(nameof(AllChecked));
        if(refused>0) Elevation.OfferRestart(
            $"{refused} entr{(refused==1? "y needs": "ies need")} administrator rights to remove.");
        if(failed>0) Dialogs.Error(
            $"{failed} entr{(failed==1? "y": "ies")} couldn't be removed. The shortcut may be in use; try again in a moment.");
    }

    /// <summary>
    /// 1 gives "once", 2 gives "twice" and 5 gives "5 times".
    /// </summary>
    private static string Times(int n)=>n switch{ 1=>"once",2=>"twice",_=>$"{n} times" };
}
