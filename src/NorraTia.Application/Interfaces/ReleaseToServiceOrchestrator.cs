using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Input for a release-to-service request.
/// </summary>
public record ReleaseRequest
{
    public string EquipmentId { get; init; } = string.Empty;
    public bool SafetyRepairComplete { get; init; }
    public bool RequiredTestPassed { get; init; }
    public string? TestType { get; init; }
}

/// <summary>
/// Result of the release-to-service decision.
/// </summary>
public record ReleaseToServiceResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public bool Released { get; init; }
    public string EquipmentId { get; init; } = string.Empty;
    public string? RefusedReason { get; init; }
    public string Narrative { get; init; } = string.Empty;
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Released defaults to false and EquipmentId to empty, so callers must check Success before
    /// reading them.
    /// </summary>
    public static ReleaseToServiceResult Error(string message) =>
        new() { Success = false, ErrorMessage = message };

    /// <summary>
    /// Success stays true because a refusal is a valid decision, not a failure; Released false
    /// separates it from a release, and Narrative repeats the reason.
    /// </summary>
    public static ReleaseToServiceResult Refused(string equipmentId, string reason) =>
        new()
        {
            Success = true,
            Released = false,
            EquipmentId = equipmentId,
            RefusedReason = reason,
            Narrative = reason,
        };
}

/// <summary>
/// Result of the unified mechanical decision point.
/// </summary>
public record MechanicalDecisionResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string Summary { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check unless an
    /// initializer sets null.
    /// </summary>
    public List<MechanicalAction> Actions { get; init; } = new();
    public int CreditsCharged { get; init; }
    public string ModelUsed { get; init; } = string.Empty;
    public int ResponseTimeMs { get; init; }

    public static MechanicalDecisionResult Error(string message) =>
        new() { Success = false, ErrorMessage = message };

    /// <summary>
    /// Success with an empty Actions list means the procedure ran and found nothing to do.
    /// </summary>
    public static MechanicalDecisionResult NoAction(string summary) =>
        new() { Success = true, Summary = summary };
}

/// <summary>
/// One artifact instantiated by the mechanical decision procedure.
/// </summary>
public record MechanicalAction
{
    public string ActionType { get; init; } = string.Empty;
    public int Priority { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? TargetEquipment { get; init; }
}

/// <summary>
/// A mechanical repair equipment entry.
/// </summary>
public record MechanicalTool
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so an entry counts as available unless it is explicitly set false.
    /// </summary>
    public bool AvailableInEra { get; init; } = true;
}

/// <summary>
/// The result of resolving a museum-org route for a caller: the organization
/// the slug points at, the caller's role in it, and whether they are a member
/// at all.
/// </summary>
public sealed record MuseumAccessResult(
    Organization? Museum,
    OrganizationRole? Role,
    bool IsMember)
{
    /// <summary>
    /// The slug doesn't point at a museum org.
    /// </summary>
    public static MuseumAccessResult NotFound { get; } = new(null, null, false);

    /// <summary>
    /// True when the slug points at a museum org at all.
    /// </summary>
    public bool Exists => Museum != null;

    /// <summary>
    /// A public museum is viewable by non-members too; NotFound is never viewable because Museum is
    /// null.
    /// </summary>
    public bool CanView => Museum != null && (Museum.AllowPublicView || IsMember);

    /// <summary>
    /// Depends only on Role: Owner or Admin grants manage rights whatever AllowPublicView or
    /// IsMember hold.
    /// </summary>
    public bool CanManage => Role is OrganizationRole.Owner or OrganizationRole.Admin;
}
