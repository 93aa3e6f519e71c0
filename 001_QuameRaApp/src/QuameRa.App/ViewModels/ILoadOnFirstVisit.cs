namespace QuameRa.App.ViewModels;

/// <summary>A page that fills itself the first time it is shown rather than when the window opens.</summary>
public interface ILoadOnFirstVisit
{
    /// <summary>Loads the page unless it already has; called each time the page is shown.</summary>
    void EnsureLoaded();
}
