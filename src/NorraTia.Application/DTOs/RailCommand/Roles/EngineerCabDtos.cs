/*
 * Init-only classes describe an engineer's cab view of one train: authority and position context,
 * route events by milepost, paperwork, switching suggestions and one event's detail. String and
 * list properties start at non-null defaults, so unset values read as placeholders or empty lists
 * rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace NorraTia.Application.DTOs.RailCommand.Roles;
public sealed class EngineerCabContextDto
{
    public Guid TrainId { get; init; }
    public string TrainSymbol { get; init; } = string.Empty;
    public Guid LayoutId { get; init; }
    public string EraCode { get; init; } = string.Empty;
    public Guid? LeadLocomotiveId { get; init; }
    /// <summary>
    /// Reads as a dash unless a label is set; nothing here ties it to LeadLocomotiveId.
    /// </summary>
    public string LeadLocomotiveLabel { get; init; } = "—";
    /// <summary>
    /// Null keeps "not known" distinct from milepost 0.
    /// </summary>
    public decimal? AuthorityToMp { get; init; }
    /// <summary>
    /// Left unset, the context reads as Restricted authority, a Dark aspect ahead and direction
    /// Stop.
    /// </summary>
    public string AuthorityKind { get; init; } = "Restricted";
    public string AuthorityHeadline { get; init; } = string.Empty;
    public decimal? CurrentMp { get; init; }
    public string SignalAspectAhead { get; init; } = "Dark";
    public string Direction { get; init; } = "Stop";
    /// <summary>
    /// Null means no limit was given, distinct from 0 mph.
    /// </summary>
    public int? SpeedLimitMph { get; init; }
}

public sealed class EngineerRouteEventDto
{
    public Guid EventId { get; init; }
    /// <summary>
    /// A decimal milepost keeps fractional positions such as 12.5 exact.
    /// </summary>
    public decimal Mp { get; init; }
    public string EventType { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// An event built without a severity reads as "good".
    /// </summary>
    public string Severity { get; init; } = "good";
}

public sealed class EngineerPaperworkDto
{
    public Guid TrainId { get; init; }
    public string TrainSymbol { get; init; } = string.Empty;
    public int CarCount { get; init; }
    public int LocomotiveCount { get; init; }
    public decimal TrailingTons { get; init; }
    public decimal LengthFeet { get; init; }
    public string AirBrakeStatus { get; init; } = "Unknown";
    /// <summary>
    /// Lists default to an empty array so callers can enumerate them without null checks.
    /// </summary>
    public IReadOnlyList<string> Bulletins { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RuleReferences { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SpecialInstructions { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Carries suggested set-out and pick-up counts alongside nearby turnouts; zero means none
/// suggested.
/// </summary>
public sealed class EngineerSwitchingContextDto
{
    public Guid TrainId { get; init; }
    public bool IsStoppedAtSwitchCapableBlock { get; init; }
    public IReadOnlyList<string> NearbyTurnouts { get; init; } = Array.Empty<string>();
    public int SetOutsSuggested { get; init; }
    public int PickUpsSuggested { get; init; }
}

/// <summary>
/// Shares EventId, EventType and Mp with EngineerRouteEventDto and adds rules, related documents
/// and whether acknowledgment is required.
/// </summary>
public sealed class EngineerRouteEventDetailDto
{
    public Guid EventId { get; init; }
    public string EventType { get; init; } = string.Empty;
    public decimal Mp { get; init; }
    public string FullDescription { get; init; } = string.Empty;
    public IReadOnlyList<string> Rules { get; init; } = Array.Empty<string>();
    public bool AcknowledgmentRequired { get; init; }
    public IReadOnlyList<string> RelatedDocs { get; init; } = Array.Empty<string>();
}
