using QuameRa.Core.Tools;

namespace QuameRa.App.ViewModels
{
    /// <summary>
    /// One file in the Rename file list. Path and Name come from the wrapped RenameFile;
    /// the View's column bindings use Path/Name/NewName directly.
    /// </summary>
    public sealed class RenameRow : ObservableObject
    {
        public string Subfolder { get; set; } = "";

        private bool _isChecked = true;
        public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }

        public RenameFile File { get; set; }
        public string Path => File.Path;
        public string Name => File.Name;
        public string NewName { get => _newName; set => Set(ref _newName, value); }
        private string _newName = "";

        private RenameState _state;
        public RenameState State
        {
            get => _state;
            // IsProblem and Status are computed from State and raise no notifications of their
            // own, so raise them here only when the value actually changed.
            set { if (Set(ref _state, value)) { OnPropertyChanged(nameof(IsProblem)); OnPropertyChanged(nameof(Status)); } }
        }

        private string _note = "";
        /// <summary>
        /// Status also reads Note, so a Note change must refresh it too.
        /// </summary>
        public string Note { get => _note; set { if (Set(ref _note, value)) OnPropertyChanged(nameof(Status)); } }

        public bool IsProblem => State == RenameState.Problem;

        /// <summary>Ready state shows the note, or "Ready" when there is none.
        /// Any other state shows the note.</summary>
        public string Status => State == RenameState.Ready ? (Note.Length > 0 ? Note : "Ready") : Note;

        public RenameRow(RenameFile file) => File = file;
    }
}
