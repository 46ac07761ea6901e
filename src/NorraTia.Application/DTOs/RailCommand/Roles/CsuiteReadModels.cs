/*
 * Immutable positional records carry CEO decision cards and CFO quarter tiles, treasury briefing
 * items and capital lines to callers, holding data only.
 */
namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// Detail view of a single CEO decision card.
/// </summary>
public sealed record CeoDecisionDetailDto(
    Guid Id,
    string Tag,
    string Title,
    string Body,
    string SeverityLabel,
    IReadOnlyList<CsuiteFactDto> Facts,
    IReadOnlyList<string> Actions,
    bool IsApprox);

/// <summary>
/// One preformatted label and value pair listed among a decision card's facts.
/// </summary>
public sealed record CsuiteFactDto(string Label, string Value);

/// <summary>
/// KPI tile snapshot for a fiscal quarter.
/// </summary>
public sealed record CfoKpiSnapshotDto(
    string FiscalQuarter,
    bool HasData,
    IReadOnlyList<CsuiteKpiTileDto> Tiles);

/// <summary>
/// TimeLabel is display text, not a timestamp.
/// </summary>
public sealed record CfoBriefItemDto(
    Guid Id,
    string Tag,
    string Title,
    string Body,
    string TimeLabel,
    CfoBriefSeverity Severity);

public sealed record CfoTreasuryBriefingDto(
    IReadOnlyList<CfoBriefItemDto> Items);

/// <summary>
/// PctComplete is stored separately, not computed here from BudgetAmount and SpentAmount.
/// </summary>
public sealed record CfoCapitalLineDto(
    Guid Id,
    string Name,
    string Category,
    string Status,
    decimal BudgetAmount,
    decimal SpentAmount,
    int PctComplete);
