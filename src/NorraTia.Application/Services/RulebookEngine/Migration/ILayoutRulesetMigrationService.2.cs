using System;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.Common;

namespace NorraTia.Application.Services.RulebookEngine.Migration
{
    /// <summary>
    /// Service that backfills <c>LayoutRule</c> rows from existing
    /// <c>LayoutRuleset.RulesetJson</c> values as part of Plan B Phase 0.7.
    ///
    /// The service reads every <see cref="NorraTia.Domain.Entities.RailCommand.LayoutRuleset"/>
    /// row that has not yet been migrated, parses its <c>RulesetJson</c> blob,
    /// synthesizes one <see cref="NorraTia.Domain.Entities.LayoutRule"/> per
    /// inner rule, emits an audit trail of <see cref="NorraTia.Domain.Entities.RuleChangeEvent"/>
    /// rows, sets <c>LayoutRuleset.MigratedAt = UtcNow</c> and persists everything
    /// inside an actual EF Core database transaction (<see cref="IApplicationDbContext.ExecuteInTransactionAsync"/>)
    /// so that an unexpected crash mid-migration leaves no orphan LayoutRule rows.
    ///
    /// The service operates purely through the entity model.
    /// </summary>
    public interface ILayoutRulesetMigrationService
    {
        /// <summary>
        /// Migrate a single <see cref="NorraTia.Domain.Entities.RailCommand.LayoutRuleset"/> by id.
        /// </summary>
        Task<MigrationResult> MigrateOneAsync(Guid layoutRulesetId, CancellationToken ct);

        /// <summary>
        /// Migrate all <see cref="NorraTia.Domain.Entities.RailCommand.LayoutRuleset"/>
        /// rows that have not yet been migrated.
        /// </summary>
        Task<MigrationBatchResult> MigrateAllAsync(CancellationToken ct);
    }
}
