using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Economy.Ledger;

/// <summary>
/// What a ledger account's counterparty Id actually points at. A ledger account
/// either points to an <see cref="Organization"/> or an <see cref="EdiTradingPartner"/>.
/// </summary>
public enum LedgerCounterpartyKind
{
    /// <summary>
    /// The explicit numeric values make this safe to persist as an integer, so the existing members
    /// must keep their numbers.
    /// </summary>
    Organization = 0,
    EdiTradingPartner = 1,
}
