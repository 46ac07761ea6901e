using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace NorraTia.App.Services;

/// <summary>
/// Avalonia-backed <see cref="IFilePicker"/>. Resolves the active window's
/// <see cref="IStorageProvider"/> at call time so the picker tracks whichever main
/// window is currently shown — and so swapping in a test backend is just a
/// service-registration change.
/// </summary>
/// <remarks>
/// The picker's filter accepts any extension. Briefcase extensions switched
/// from ".rsp" to ".rspkg"; while users may still have old ".rsp"
/// files on disk, the broader filter keeps the picker convenient. The downstream
/// <c>BriefcaseImporter</c> dispatcher decides what's actually openable.
/// </remarks>
public sealed class AvaloniaFilePicker : IFilePicker
{
  public async Task<string?> PickRspkgAsync(CancellationToken cancellationToken = default)
  {
    var provider = ResolveTopLevel()?.StorageProvider;
    // No top level, or a provider that cannot open files, gives null. That is the same answer as a
    // cancelled dialog, so callers cannot tell the two apart.
    if (provider is null || !provider.CanOpen)
    {
      return null;
    }

    var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = "Open RailCommand Briefcase",
      AllowMultiple = false,
      FileTypeFilter =
      [
        new FilePickerFileType("RailCommand Briefcase") { Patterns = ["*.rspkg"] },
        FilePickerFileTypes.All,
      ],
    });

    // Cancelling yields an empty list. TryGetLocalPath gives null for an item with no local
    // file-system path, so that also comes back as null.
    return files.Count > 0 ? files[0].TryGetLocalPath() : null;
  }

  private static TopLevel? ResolveTopLevel()
  {
    switch (Avalonia.Application.Current?.ApplicationLifetime)
    {
      case IClassicDesktopStyleApplicationLifetime desktop:
        // Prefer the main window, then whichever window is active, then any window. If none is
        // open this yields null and the picker returns null.
        return desktop.MainWindow
            ?? desktop.Windows.FirstOrDefault(static w => w.IsActive)
            ?? desktop.Windows.FirstOrDefault();
      // A single-view host only yields a top level once its MainView is set.
      case ISingleViewApplicationLifetime { MainView: { } view }:
        return TopLevel.GetTopLevel(view);
      default:
        return null;
    }
  }
}
