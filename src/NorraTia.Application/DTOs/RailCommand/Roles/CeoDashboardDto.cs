/*
 * Immutable records that carry a CEO dashboard's briefing items, initiatives, calendar events,
 * operational digest and peer benchmarking rows, with each list wrapped in its own record.
 */
namespace NorraTia.Application.DTOs.RailCommand.Roles;

public sealed record CeoBriefingDto(
    IReadOnlyList<CeoBriefItemDto> Items);

/// <summary>
/// PercentComplete is a plain int, and nothing here limits it to 0 through 100.
/// </summary>
public sealed record CeoInitiativeDto(
    string Name,
    string Category,
    int PercentComplete,
    string? Note,
    bool IsApprox);

public sealed record CeoStrategicInitiativesDto(
    IReadOnlyList<CeoInitiativeDto> Items);

public sealed record CeoCalendarEventDto(
    string When,
    string What,
    string Tag,
    bool IsApprox);

public sealed record CeoStakeholderCalendarDto(
    IReadOnlyList<CeoCalendarEventDto> Items);

/// <summary>
/// HasData is set separately from the two strings, so nothing ties it to whether they are empty.
/// </summary>
public sealed record CeoOperationalDigestDto(
    string AttributionLine,
    string DigestParagraph,
    bool HasData);

public sealed record CeoPeerRowDto(
    string Railroad,
    string Value,
    string Rank,
    bool IsOurs);

public sealed record CeoPeerBenchmarkingDto(
    string MetricLabel,
    IReadOnlyList<CeoPeerRowDto> Rows);
