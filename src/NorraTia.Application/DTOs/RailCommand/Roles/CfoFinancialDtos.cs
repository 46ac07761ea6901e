/*
 * Immutable positional records carry CFO finance figures: a capital plan with stated budget and
 * spend totals and its lines, a settlement rollup nesting per-counterparty balances, and a bond
 * issuance detail with facts and actions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace NorraTia.Application.DTOs.RailCommand.Roles;
public sealed record CfoCapitalPlanDto(
    decimal TotalBudget,
    decimal TotalSpent,
    IReadOnlyList<CfoCapitalLineDto> Lines
);
/// <summary>
/// Balances are whole micro-cent counts in a long, so amounts stay exact integers; the direction is
/// given separately as a label.
/// </summary>
public sealed record CfoSettlementCounterpartyDto(
    Guid CounterpartyOrganizationId,
    long NetBalanceMicroCents,
    int OpenDisputes,
    string DirectionLabel
);
public sealed record CfoSettlementRollupDto(
    long TotalNetBalanceMicroCents,
    long ClearedNetMicroCents,
    int TotalOpenDisputes,
    int LineItemCount,
    IReadOnlyList<CfoSettlementCounterpartyDto> Counterparties
);
public sealed record CfoBondIssuanceDetailDto(
    Guid Id,
    string Tag,
    string Title,
    string Body,
    IReadOnlyList<CsuiteFactDto> Facts,
    IReadOnlyList<string> Actions
);
