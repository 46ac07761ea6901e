namespace NorraTia.App.ViewModels;

/// <summary>
/// A panel whose real content is not built yet.
/// Shows a "coming soon" page for its section rather than fake controls.
/// </summary>
public sealed class PlaceholderViewModel : ViewModelBase
{
    public PlaceholderViewModel(string title)
    {
        Title = title;
    }

    public string Title { get; }

    /// <summary>
    /// Title is fixed at construction, so this text never changes.
    /// </summary>
    public string Message => Title + " — coming soon (ADR-0200 build-out).";
}
