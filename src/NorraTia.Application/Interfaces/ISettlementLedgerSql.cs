using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Postgres-backed ledger journal (migration <c>10000000000067_SettlementLedgerJournal.sql</c>).
/// Inject only when the provider is PostgreSQL; absent on sqlite/SQL Server.
/// </summary>
public interface ISettlementLedgerSql
{
    /// <summary>
    /// Advisory transaction lock for the remainder of the current EF transaction.
    /// Must be invoked inside an active EF Core transaction (<c>pg_advisory_xact_lock</c>).
    /// </summary>
    Task AcquireAppLockAsync(CancellationToken ct);

    /// <summary>
    /// Allocates the next monotonic <c>SequenceNumber</c> from the per-database sequence.
    /// </summary>
    Task<long> NextLedgerSequenceAsync(CancellationToken ct);
}
