namespace QuameRa.App.ViewModels;

/// <summary>A page that takes files and folders dropped on the window.</summary>
public interface IFileDropTarget
{
    /// <summary>Takes the dropped <paramref name="paths"/>.</summary>
    Task DropAsync(IReadOnlyList<string> paths);
}
