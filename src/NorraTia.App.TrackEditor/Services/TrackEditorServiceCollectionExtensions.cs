namespace NorraTia.App.TrackEditor.Services;

/// <summary>
/// DI wiring of the track editor. The editor is a self-contained control with no services of its
/// own to register yet.
/// </summary>
public static class TrackEditorServiceCollectionExtensions
{
}
