namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Result of locking a route (Fahrstraße / Itinéraire / Rijweg / Route) through an interlocking.
/// </summary>
public class RouteLockResult
{
	/// <summary>
	/// Plain settable properties with no validation. The defaults leave strings empty and lists
	/// non-null.
	/// </summary>
	public Guid RouteId { get; set; }
	public string RouteName { get; set; } = string.Empty;
	public List<TurnoutAlignmentResult> TurnoutsAligned { get; set; } = new();
	public Guid EntranceSignalId { get; set; }
	/// <summary>
	/// The default is the word "Clear", not an aspect code such as "G" used by the calculators.
	/// </summary>
	public string EntranceSignalAspect { get; set; } = "Clear";
	/// <summary>
	/// Null means no exit signal is recorded.
	/// </summary>
	public Guid? ExitSignalId { get; set; }
	/// <summary>
	/// A UTC timestamp by name. The type does not enforce DateTimeKind.
	/// </summary>
	public DateTime LockedAtUtc { get; set; }
}

/// <summary>
/// Result of aligning a single turnout during route establishment.
/// </summary>
public class TurnoutAlignmentResult
{
	public Guid TurnoutId { get; set; }
	/// <summary>
	/// Aligned is false by default, so a new result reads as not aligned until it is set.
	/// </summary>
	public bool Aligned { get; set; }
	public string RequiredPosition { get; set; } = string.Empty;
}

/// <summary>
/// Result of the interlocking status query.
/// </summary>
public class InterlockingStatusResult
{
	public Guid InterlockingId { get; set; }
	public string Name { get; set; } = string.Empty;
	public string InterlockingType { get; set; } = string.Empty;
	/// <summary>
	/// Starts as an empty list, so it can be enumerated without a null check.
	/// </summary>
	public List<RouteStatusResult> Routes { get; set; } = new();
}
