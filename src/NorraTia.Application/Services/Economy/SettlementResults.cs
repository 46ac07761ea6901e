namespace NorraTia.Application.Services.Economy;

/// <summary>
/// Outcome of accruing one layout's interchange legs into settlement line items.
/// </summary>
public sealed record SettlementAccrualResult(
    Guid LayoutId,
    int LegsConsidered,
    int LegsSkippedSameOrg,
    int BatchesAffected,
    int LineItemsCreated,
    long TotalAccruedMicroCents);

/// <summary>
/// Outcome of clearing one settlement period.
/// </summary>
public sealed record SettlementClearingResult(
    int BatchesConsidered,
    int BatchesAutoSettled,
    int BatchesAwaitingHuman,
    int AccountsTouched,
    int AccountsExceedingThreshold,
    long TotalSettledMicroCents,
    long TotalGraceMicroCents);
