using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The Live Yard screen's headline reads as tones, not a ledger: a cars total plus an
/// occupied/unassigned split (the two values that exactly partition every on-track reading).
/// Locos are deliberately absent: on-track locomotives stream into <see cref="YardViewModel.Rows"/>,
/// whose list the yard's own header line already counts.
/// </summary>
/// <remarks>
/// <list type="bullet"><item>
///   <b>Neutral</b> — the cars total; purely informational, no intent attached to it.
/// </item><item>
///   <b>Success</b> — <c>occupied</c>: cars correctly parked where LevelTrackCommand put them.
/// </item><item>
///   <b>Warning</b> — <c>unassigned</c>: cars still rolling, or parked somewhere no assignment claims.
/// </item></list>
/// </remarks>
public sealed record YardKpi(string Label, string Value, YardKpiTone Tone);

/// <summary>
/// The Occupied tab's subject: one group per track a car actually sits on right now — see
/// <see cref="IYardInventoryService"/> for exactly who may land here — pre-sorted the way a
/// yardmaster reads the lot, with <see cref="Count"/> surfaced for a "Yard Innovation — 12 cars"
/// group header.
/// </summary>
public sealed record YardInventoryGroup(string TrackName, IReadOnlyList<YardCar> Cars)
{
  /// <summary>
  /// Computed from Cars on every read rather than stored, so the header count always matches the
  /// list the group was built with. A group with no cars reports 0.
  /// </summary>
  public int Count => Cars.Count;
}
