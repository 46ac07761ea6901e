using NorraTia.Application.Common;
using NorraTia.Application.Services.Economy.Ledger;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Operator-driven verification query for the settlement ledger.
///
/// Optional filters:
///
///   - <see cref="BatchId"/>                                 → the batch to verify
///   - <see cref="FromSequence"/> + <see cref="ToSequence"/> → an inclusive sequence range
/// </summary>
public sealed record VerifySettlementLedgerQuery : IQuery<Result<SettlementLedgerVerifyResponse>>
{
    /// <summary>
    /// Null means no batch filter; the query then relies on the sequence range, if one is given.
    /// </summary>
    public Guid? BatchId { get; init; }

    /// <summary>
    /// Paired with ToSequence; both bounds are inclusive.
    /// </summary>
    public long? FromSequence { get; init; }

    public long? ToSequence { get; init; }
}
