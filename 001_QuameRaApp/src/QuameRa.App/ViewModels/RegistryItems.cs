/*
 * Row wrappers for checkable lists that raise change notifications when IsChecked changes.
 * CheckItem is a named tick box, ticked by default. IssueItem shows a RegistryIssue's fields for
 * binding and is always ticked at first.
 */
using QuameRa.Core.RegistryTools;
using QuameRa.Core.Util;

namespace QuameRa.App.ViewModels;

public sealed class CheckItem : ObservableObject
{
    public CheckItem(string name, bool isChecked = true)
    {
        Name = name;
        _isChecked = isChecked;
    }

    public string Name { get; }
    public bool IsVisible { get; init; } = true;
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
    private bool _isChecked;
}

public sealed class IssueItem : ObservableObject
{
    private bool _isChecked = true;

    public IssueItem(RegistryIssue issue) => Issue = issue;

    public RegistryIssue Issue { get; }
    public string Category => Issue.Category;
    public string Description => Issue.Description;
    public string Data => Issue.Data;
    public string Key => Issue.Location.ToString();
    /// <summary>
    /// Joins the four labelled fields into one text through DetailText.Lines, for display.
    /// </summary>
    public string Details => DetailText.Lines(("Type", Category), ("Problem", Description), ("Data", Data), ("Registry Key", Key));
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
}
