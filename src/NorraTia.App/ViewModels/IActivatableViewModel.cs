namespace NorraTia.App.ViewModels;

/// <summary>
/// Optional lifecycle hook for whole-screen view-models. <see cref="ShellViewModel"/>
/// activates the current screen after navigation commits and deactivates the
/// previous one, so a screen can start polling/streaming only while it is
/// actually presented instead of at construction time (before presentation,
/// or while navigated away).
/// </summary>
public interface IActivatableViewModel
{
    /// <summary>
    /// Start polling or streaming here, not in the constructor.
    /// </summary>
    void Activate();

    /// <summary>
    /// Stop whatever Activate started. It is called when the screen is navigated away.
    /// </summary>
    void Deactivate();
}
