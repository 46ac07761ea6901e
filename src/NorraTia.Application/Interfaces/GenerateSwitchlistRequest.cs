/*
 * Immutable input for generating a switchlist: organization, operations session and train symbol
 * must be set, and every other field is optional and null when omitted.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Request for generating a switchlist
/// </summary>
public record GenerateSwitchlistRequest
{
    public required Guid OrganizationId { get; init; }
    public required Guid OpsSessionId { get; init; }
    public Guid? LayoutId { get; init; }
    public required string TrainSymbol { get; init; }
    public string? TrainName { get; init; }
    public string? TrainType { get; init; }
    public string? OriginLocation { get; init; }
    public string? TerminatingLocation { get; init; }
    public TimeSpan? ScheduledDeparture { get; init; }
    public int? MaxMoves { get; init; }
    /// <summary>
    /// Defaults to 1, unlike the other optional fields, which stay null.
    /// </summary>
    public int DifficultyLevel { get; init; } = 1;
    public string? Era { get; init; }
    public List<Guid>? SpecificIndustryIds { get; init; }
}
