using NorraTia.Application.Services.Economy.Ledger;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Response shape for the ledger-verification query. Reports is a
/// list of <see cref="SettlementLedgerVerificationReport"/> entries.
///
/// <see cref="AllVerified"/> is the roll-up flag for the whole response.
/// </summary>
public sealed record SettlementLedgerVerifyResponse(
    IReadOnlyList<SettlementLedgerVerificationReport> Reports,
    bool AllVerified);
