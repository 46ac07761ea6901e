using System;
using Microsoft.EntityFrameworkCore.Storage;

namespace NorraTia.Infrastructure.Data;

/// <summary>
/// Returned by TenantDbContext.BeginTransactionAsync when the context has no
/// SQL Server connection (IsHeadless). Lets services that wrap their DB work
/// in a transaction participate without crashing in headless mode — they just
/// run on the in-memory EF Core context unguarded.
/// </summary>
internal sealed class NullDbContextTransaction : IDbContextTransaction
{
    /// <summary>
    /// A new id is generated for each instance, so two headless transactions never share a
    /// TransactionId.
    /// </summary>
    public Guid TransactionId { get; } = Guid.NewGuid();
    /// <summary>
    /// Commit and rollback do nothing. Changes already saved stay saved, and a rollback here does
    /// not undo them.
    /// </summary>
    public void Commit() { }
    public System.Threading.Tasks.Task CommitAsync(System.Threading.CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;
    public void Rollback() { }
    public System.Threading.Tasks.Task RollbackAsync(System.Threading.CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// There is nothing to release, so disposing the transaction, synchronously or asynchronously,
    /// has no effect.
    /// </summary>
    public void Dispose() { }
    public System.Threading.Tasks.ValueTask DisposeAsync() => System.Threading.Tasks.ValueTask.CompletedTask;
}
