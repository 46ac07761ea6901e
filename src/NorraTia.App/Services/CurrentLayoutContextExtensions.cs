namespace NorraTia.App.Services;

/// <summary>
/// Resolves which layout a screen should display from the shared
/// <see cref="ICurrentLayoutContext"/> — so the scanner, yard, and inventories all land
/// on the layout the operator most recently chose in the shell picker and agree with
/// one another.
/// </summary>
public static class CurrentLayoutContextExtensions
{
  /// <summary>
  /// The layout to show, preferring the shared selection over any route hint and
  /// falling back to the first layout in the list. <c>null</c> when the list is null or empty.
  /// </summary>
  /// <remarks>
  /// <b>Why the shared selection wins over a route hint.</b> Routed navigation —
  /// <c>Show(type, layoutName: x)</c> / <c>Show&lt;T&gt;(x)</c> — is for landing on a specific
  /// layout. But the shell keeps the last <i>content</i> screen resident after a navigation
  /// rather than reloading it, so when the operator later switches layouts in the picker there
  /// is no load to re-route: a screen that prefers its own route hint (the old
  /// <c>FindByName(layoutName) ?? Current</c> behaviour) keeps showing the layout it was opened
  /// on and ignores the switch. Letting the shared, observed selection win keeps every screen —
  /// resident or freshly loaded — on the layout the operator most recently chose.
  /// </remarks>
  public static LayoutListItem? ResolveLayout(
      this ICurrentLayoutContext? context,
      IReadOnlyList<LayoutListItem> layouts)
  {
    // Null or empty returns before the context is read, which is what makes the layouts[0]
    // fallback below safe.
    if (layouts is null || layouts.Count == 0)
    {
      return null;
    }

    LayoutSelection? current = context?.Current;
    // With no context or no current selection, the first layout in the list is shown.
    if (current is not null)
    {
      foreach (LayoutListItem layout in layouts)
      {
        // Matched by Id, not name. If two entries share an Id, the earlier one wins.
        if (layout.Id == current.LayoutId)
        {
          return layout;
        }
      }
    }

    // A selection whose Id is not in the list also lands here, so the result is the first layout
    // rather than null.
    return layouts[0];
  }

  /// <inheritdoc cref="ResolveLayout(ICurrentLayoutContext?, IReadOnlyList{LayoutListItem})"/>
  public static OperatorLayout? ResolveLayout(
      this ICurrentLayoutContext? context,
      IReadOnlyList<OperatorLayout> layouts)
  {
    // Same rule as the LayoutListItem overload. Keep the two in step so every screen resolves the
    // same layout.
    if (layouts is null || layouts.Count == 0)
    {
      return null;
    }

    LayoutSelection? current = context?.Current;
    if (current is not null)
    {
      foreach (OperatorLayout layout in layouts)
      {
        if (layout.Id == current.LayoutId)
        {
          return layout;
        }
      }
    }

    return layouts[0];
  }
}
