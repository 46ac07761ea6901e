using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;

namespace NorraTia.App.Services;

/// <summary>
/// The production <see cref="IThemeResourceSink"/>: writes a theme colour into
/// <c>Application.Resources</c>, the dictionary every XAML <c>{DynamicResource}</c> actually resolves
/// against. Seeding <c>Window.Resources</c> instead never reached the live surface, because the theme
/// dictionaries are merged at application scope and a root-level key shadows the merge — that was the
/// bug that left the navigation rail on the base theme. Each key gets a <b>fresh</b> brush rather than
/// a mutation: Avalonia dictionaries compare values by <c>Equals</c>, which update notification
/// ignores, so mutating one brush in place would read as "no change" and no binding would re-fire.
/// </summary>
/// <remarks>
/// Every read or write of the application resources must marshal to the UI thread, and a test host
/// has no <see cref="Application"/> at all — <see cref="Set"/> answers that with a no-op, which is the
/// same outcome as an unrecognised key: the brush is already correct in the base dictionary, so the
/// sink's job is only ever to keep the live theme in step with the resource.
/// </remarks>
public sealed class ApplicationThemeResourceSink : IThemeResourceSink
{
  /// <inheritdoc />
  public void Set(string key, Color color)
  {
    Avalonia.Application? app = Avalonia.Application.Current;
    if (app is null) { return; }

    // Already on the UI thread, the write happens synchronously and is visible as soon as Set
    // returns.
    if (Dispatcher.UIThread.CheckAccess())
    {
      Write(app, key, color);
      return;
    }

    // Post only queues the write, so when Set is called off the UI thread it returns before the
    // resource has changed.
    Dispatcher.UIThread.Post(() => Write(app, key, color));
  }

  private static void Write(Avalonia.Application app, string key, Color color)
  {
    app.Resources[key] = new SolidColorBrush(color);
    // Also publishes the raw Color under the key with "Color" appended, so key "X" gives "XColor",
    // for resources that take a Color rather than a brush.
    app.Resources[key + "Color"] = color;
  }
}
