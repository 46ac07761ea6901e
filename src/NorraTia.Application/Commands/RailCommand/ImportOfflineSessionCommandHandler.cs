using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Services.RailCommand.Rspkg;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Imports data captured by a RailCommand desktop offline session into the cloud
/// database. The uploaded .rspkg file is unsealed in memory by RspkgOpener, the
/// embedded state.db is opened as a read-only SQLite connection, and the
/// operational deltas it contains are applied to the cloud DB with a single
/// SaveChangesAsync call:
///
///   odometer_updates      → RollingStock.IncrementOdometer
///   calibration_runs      → CalibrationRun rows
///   session_logs          → OperationsEvent rows of type SessionLogCaptured
///   consist_changes       → LocomotiveConsist name/address updates
///   operational_events    → OperationsEvent rows of type Info
///
/// The handler returns a summary the caller can show the user.
/// </summary>
public class ImportOfflineSessionCommandHandler : ICommandHandler<ImportOfflineSessionCommand, ImportOfflineSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly RspkgOpener _rspkgOpener;
    private readonly ILogger<ImportOfflineSessionCommandHandler> _logger;

    public ImportOfflineSessionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        RspkgOpener rspkgOpener,
        ILogger<ImportOfflineSessionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _rspkgOpener = rspkgOpener;
        _logger = logger;
    }

    public async Task<ImportOfflineSessionResult> HandleAsync(ImportOfflineSessionCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // Without a tenant, no layout or package check can be scoped, so the handler stops here.
        if (!tenantId.HasValue)
        {
            return new ImportOfflineSessionResult { Success = false, ErrorMessage = "No organization context available." };
        }

        // An empty byte array is rejected before any database query or unseal attempt.
        if (command.RspkgBytes.Length == 0)
        {
            return new ImportOfflineSessionResult { Success = false, ErrorMessage = "No .rspkg file provided." };
        }

        // Authorization: the layout must belong to the caller's org, and the
        // OrganizationId embedded in the package is checked against the
        // caller's org once the package has been opened.
        var layoutBelongsToOrg = await _context.Layouts
            .AnyAsync(l => l.Id == command.LayoutId
                        && l.OrganizationId == tenantId.Value
                        && l.DeletedAt == null, cancellationToken);
        // A soft-deleted layout is treated the same as one in another organization.
        if (!layoutBelongsToOrg)
        {
            return new ImportOfflineSessionResult
            {
                Success = false,
                ErrorMessage = "Layout not found or does not belong to your organization."
            };
        }

        // Unseal the inner state.db from the .rspkg.
        var openResult = _rspkgOpener.Open(command.RspkgBytes);
        // A successful open without state.db bytes is treated the same as a failed open.
        if (!openResult.Success || openResult.StateDbBytes == null)
        {
            _logger.LogWarning(
                "Failed to unseal uploaded .rspkg for Layout {LayoutId}: {Error}",
                command.LayoutId, openResult.ErrorMessage);
            return new ImportOfflineSessionResult
            {
                Success = false,
                ErrorMessage = openResult.ErrorMessage ?? "Unable to open .rspkg package."
            };
        }

        // Checked only after a successful unseal, because the package's OrganizationId is known
        // only then.
        if (openResult.OrganizationId != tenantId.Value)
        {
            _logger.LogWarning(
                ".rspkg OrganizationId {PackageOrg} does not match tenant {Tenant} on import of Layout {LayoutId}",
                openResult.OrganizationId, tenantId.Value, command.LayoutId);
            return new ImportOfflineSessionResult
            {
                Success = false,
                ErrorMessage = "This package was exported for a different organization."
            };
        }

        // Write the decrypted bytes to a temp file for the SQLite ADO.NET driver
        // to open with Mode=ReadOnly.
        var tempPath = Path.GetTempFileName();
        // The finally block deletes the temp file on every exit path, including the early returns
        // inside the using block.
        try
        {
            await File.WriteAllBytesAsync(tempPath, openResult.StateDbBytes, cancellationToken);

            // Success is set up front; every failure path after this point returns a new result
            // instead of changing this one.
            var result = new ImportOfflineSessionResult { Success = true, ReExportRecommended = true };

            // The connection is disposed at the end of this block, before finally runs, so the
            // temp file is no longer open when deletion is attempted.
            using (var sqliteConn = new SqliteConnection($"Data Source={tempPath};Mode=ReadOnly"))
            {
                await sqliteConn.OpenAsync(cancellationToken);

                // Validate the staging schema matches what we expect before
                // reading from it. A mismatch means either the workstation is
                // running a different schema than this server or the .rspkg
                // was corrupted in transit.
                if (!await HasExpectedTablesAsync(sqliteConn, cancellationToken))
                {
                    return new ImportOfflineSessionResult
                    {
                        Success = false,
                        ErrorMessage = $"Invalid state.db: missing expected tables."
                    };
                }

                // Schema versioning: a state.db may carry a schema_meta row with
                // the desktop schema version that wrote it. If the desktop is
                // newer than what we know how to import, fail here — the user
                // can update NorraTia and retry.
                var schemaVersion = await ReadSchemaVersionAsync(sqliteConn, cancellationToken);
                // Versions 0 (unversioned) and 1 pass; only values above 1 are rejected. A
                // negative stored value also passes.
                if (schemaVersion > 1)
                {
                    return new ImportOfflineSessionResult
                    {
                        Success = false,
                        ErrorMessage = $"This package uses a newer data schema (v{schemaVersion}) than this server " +
                                       $"supports (v1). " +
                                       $"Update NorraTia and try again.",
                    };
                }

                // These calls only stage changes in the context; nothing reaches the cloud DB
                // until SaveChangesAsync below. An early return or exception before it leaves
                // nothing written from this import.
                result.OdometerUpdatesApplied = await ApplyOdometerUpdatesAsync(sqliteConn, tenantId.Value, cancellationToken);
                result.CalibrationRunsImported = await ImportCalibrationRunsAsync(sqliteConn, tenantId.Value, cancellationToken);
                result.SessionLogsImported = await ImportSessionLogsAsync(sqliteConn, tenantId.Value, command.LayoutId, cancellationToken);
                result.ConsistChangesApplied = await ApplyConsistChangesAsync(sqliteConn, tenantId.Value, cancellationToken);
                result.OperationalEventsAppended = await AppendOperationalEventsAsync(sqliteConn, tenantId.Value, command.LayoutId, cancellationToken);

                // Commit the whole import in one SaveChangesAsync call — partial
                // application would leave the cloud DB in a state that doesn't
                // match what the user saw on their workstation.
                await _context.SaveChangesAsync(cancellationToken);

                // ReExportRecommended starts true and is cleared only when every category applied
                // zero rows.
                if (result.OdometerUpdatesApplied + result.CalibrationRunsImported +
                    result.SessionLogsImported + result.ConsistChangesApplied +
                    result.OperationalEventsAppended == 0)
                {
                    result.ReExportRecommended = false;
                }

                _logger.LogInformation(
                    "Offline session imported for Layout {LayoutId}: {Odometer} odometer, {Cal} calibration, {Sessions} sessions, {Consists} consists, {Events} events",
                    command.LayoutId,
                    result.OdometerUpdatesApplied, result.CalibrationRunsImported,
                    result.SessionLogsImported, result.ConsistChangesApplied,
                    result.OperationalEventsAppended);
                return result;
            }
        }
        catch (SqliteException ex)
        {
            _logger.LogError(ex, "Failed to read state.db for Layout {LayoutId}", command.LayoutId);
            return new ImportOfflineSessionResult
            {
                Success = false,
                ErrorMessage = "Failed to read state.db: the file may be corrupt."
            };
        }
        finally
        {
            // Deletion failure is ignored so it cannot replace the result or exception already
            // being returned or thrown.
            try { File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Verify the decrypted state.db has at least three of the staging tables
    /// the handler reads from (odometer_updates, calibration_runs, session_logs,
    /// consist_changes, pending_changes). Surfacing a clean error is much better
    /// than crashing with "no such table".
    /// </summary>
    private static async Task<bool> HasExpectedTablesAsync(SqliteConnection conn, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT COUNT(*)
            FROM sqlite_master
            WHERE type = 'table'
              AND name IN ('odometer_updates', 'calibration_runs', 'session_logs',
                           'consist_changes', 'pending_changes')
            """;

        // COUNT(*) comes back from SQLite as a 64-bit integer; Convert.ToInt32 handles the boxed
        // long.
        var count = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
        return count >= 3;
    }

    /// <summary>
    /// Select the row stored in schema_meta for the data schema version.
    /// Returns 0 when schema_meta is absent (legacy state.db from before the
    /// versioning was added). A row containing a non-integer value also
    /// yields 0.
    /// </summary>
    private static async Task<int> ReadSchemaVersionAsync(SqliteConnection conn, CancellationToken ct)
    {
        using var existenceCmd = conn.CreateCommand();
        existenceCmd.CommandText = """
            SELECT COUNT(*) FROM sqlite_master
            WHERE type='table' AND name='schema_meta'
            """;
        if (Convert.ToInt32(await existenceCmd.ExecuteScalarAsync(ct)) == 0)
            return 0;

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM schema_meta WHERE key = 'data_schema_version'";
        var raw = await cmd.ExecuteScalarAsync(ct) as string;
        // A missing row gives null, which TryParse rejects, so a schema_meta table without the key
        // also reads as version 0.
        return int.TryParse(raw, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Read odometer_updates rows and aggregate per locomotive. The staging
    /// schema lets the desktop log per-trip odometer deltas individually; we
    /// sum them here per loco_id and call increment once per locomotive.
    /// Returns the number of rows read.
    /// </summary>
    private async Task<int> ApplyOdometerUpdatesAsync(SqliteConnection conn, Guid tenantId, CancellationToken ct)
    {
        var applied = 0;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT loco_id, delta_miles FROM odometer_updates ORDER BY created_at ASC";

        using var reader = await cmd.ExecuteReaderAsync(ct);
        var deltasByLoco = new Dictionary<Guid, decimal>();
        while (await reader.ReadAsync(ct))
        {
            var locoIdStr = reader.GetString(0);
            // Read as double and cast to decimal, so the sum is exact in decimal from here on, but
            // each stored value keeps whatever rounding the double already had.
            var delta = (decimal)reader.GetDouble(1);

            if (!Guid.TryParse(locoIdStr, out var locoId)) continue;

            // TryGetValue leaves current at 0 for a new loco, so the first delta starts from zero.
            // For example, rows of 1.5 and 2.25 miles for one loco give a single increment of
            // 3.75.
            deltasByLoco.TryGetValue(locoId, out var current);
            deltasByLoco[locoId] = current + delta;
            // Counts every parsed row, not every locomotive, and is counted before ownership is
            // checked. Two rows for a loco that is then skipped as unknown still add 2 to the
            // returned total.
            applied++;
        }

        foreach (var (locoId, totalDelta) in deltasByLoco)
        {
            // One query per distinct locomotive, not per row. Soft-deleted or other-org rolling
            // stock is treated as unknown.
            var loco = await _context.RollingStocks
                .FirstOrDefaultAsync(r => r.Id == locoId
                                       && r.OrganizationId == tenantId
                                       && r.DeletedAt == null, ct);
            if (loco is null)
            {
                _logger.LogWarning("Odometer update for unknown RollingStock {LocoId}, skipping", locoId);
                continue;
            }
            // All deltas for a loco share a single timestamp taken at import time, not the
            // workstation's created_at values.
            loco.IncrementOdometer(totalDelta, DateTime.UtcNow);
        }

        return applied;
    }

    private async Task<int> ImportCalibrationRunsAsync(SqliteConnection conn, Guid tenantId, CancellationToken ct)
    {
        var imported = 0;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, loco_id, method, run_at FROM calibration_runs ORDER BY run_at ASC";

        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var runIdStr = reader.GetString(0);
            var locoIdStr = reader.GetString(1);
            // Method may be null; it is passed through to CalibrationRun.Create unchanged.
            var method = reader.IsDBNull(2) ? null : reader.GetString(2);
            var runAtStr = reader.IsDBNull(3) ? null : reader.GetString(3);

            if (!Guid.TryParse(runIdStr, out var runId)) continue;
            if (!Guid.TryParse(locoIdStr, out var locoId)) continue;

            // Idempotency by Id: a run already imported from an earlier upload of this package
            // is skipped.
            var existing = await _context.CalibrationRuns
                .AnyAsync(c => c.Id == runId, ct);
            if (existing) continue;

            // Verify the loco belongs to this org before importing the calibration run
            var locoOwned = await _context.RollingStocks
                .AnyAsync(r => r.Id == locoId
                            && r.OrganizationId == tenantId
                            && r.DeletedAt == null, ct);
            if (!locoOwned)
            {
                _logger.LogWarning("Calibration run for unknown RollingStock {LocoId}, skipping", locoId);
                continue;
            }

            // TryParse with explicit IFormatProvider + AssumeUniversal so the
            // DateTimeKind is set to Utc on the resulting value. DateTime.Parse
            // would return Unspecified Kind.
            var runAt = DateTime.TryParse(runAtStr, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed
                : DateTime.UtcNow;

            var run = CalibrationRun.Create(
                organizationId: tenantId,
                rollingStockId: locoId,
                method: method,
                runAt: runAt);
            // The workstation's id becomes the run's Id, which the idempotency check above relies on.
            run.OverrideId(runId);
            _context.CalibrationRuns.Add(run);
            imported++;
        }

        return imported;
    }

    private async Task<int> ImportSessionLogsAsync(SqliteConnection conn, Guid tenantId, Guid layoutId, CancellationToken ct)
    {
        var imported = 0;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, layout_id, started_at, ended_at, duration_minutes,
                   turnouts_thrown, routes_set, trains_operated, total_scale_miles
            FROM session_logs
            ORDER BY started_at ASC
            """;

        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var sessionIdStr = reader.GetString(0);
            if (!Guid.TryParse(sessionIdStr, out var sessionId)) continue;

            // Idempotency: skip if we've already imported this session_log row.
            var alreadyImported = await _context.OperationsEvents
                .AnyAsync(e => e.OrganizationId == tenantId
                            && e.LayoutId == layoutId
                            && e.DataJson != null
                            && e.DataJson.Contains(sessionIdStr), ct);
            if (alreadyImported) continue;

            // Column 4 is duration_minutes in the SELECT above; a null becomes 0.0, and the value
            // is written to the durationMinutes field of the payload.
            var endedAt = reader.IsDBNull(4) ? 0.0 : reader.GetDouble(4);
            var turnouts = reader.IsDBNull(5) ? 0 : reader.GetInt32(5);
            var routes = reader.IsDBNull(6) ? 0 : reader.GetInt32(6);
            // Null counters default to 0 so a partly filled session row still imports.
            var trains = reader.IsDBNull(7) ? 0 : reader.GetInt32(7);
            var scaleMiles = reader.IsDBNull(8) ? 0.0 : reader.GetDouble(8);

            // Surface the session as an OperationsEvent — this avoids
            // introducing a parallel "session_logs" table in the cloud DB just
            // for offline-sync replay.
            var dataJson = JsonSerializer.Serialize(new
            {
                sessionId = sessionIdStr,
                source = "offline_sync",
                durationMinutes = endedAt,
                turnoutsThrown = turnouts,
                routesSet = routes,
                trainsOperated = trains,
                scaleMilesRun = scaleMiles,
            });

            var ev = OperationsEvent.Create(
                layoutId: layoutId,
                organizationId: tenantId,
                eventType: OperationsEventType.SessionLogCaptured,
                eventData: dataJson);
            _context.OperationsEvents.Add(ev);
            imported++;
        }

        return imported;
    }

    private async Task<int> ApplyConsistChangesAsync(SqliteConnection conn, Guid tenantId, CancellationToken ct)
    {
        var applied = 0;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT consist_id, name, consist_address, created_at
            FROM consist_changes
            ORDER BY created_at ASC
            """;

        using var reader = await cmd.ExecuteReaderAsync(ct);
        // CreatedAt is kept in the tuple but only the ordering of the query decides which change
        // wins.
        var latestByConsist = new Dictionary<Guid, (string? Name, int? Address, string CreatedAt)>();
        while (await reader.ReadAsync(ct))
        {
            var consistIdStr = reader.GetString(0);
            if (!Guid.TryParse(consistIdStr, out var consistId)) continue;

            var name = reader.IsDBNull(1) ? null : reader.GetString(1);
            int? address = reader.IsDBNull(2) ? null : reader.GetInt32(2);
            var createdAt = reader.GetString(3);
            // Rows arrive in ascending created_at order, so overwriting keeps only the last change
            // per consist. For example, renames to "A" then "B" leave only "B" to apply.
            latestByConsist[consistId] = (name, address, createdAt);
        }

        foreach (var (consistId, change) in latestByConsist)
        {
            var consist = await _context.LocomotiveConsists
                .FirstOrDefaultAsync(c => c.Id == consistId
                                       && c.OrganizationId == tenantId
                                       && c.DeletedAt == null, ct);
            if (consist is null)
            {
                _logger.LogWarning("Consist change for unknown LocomotiveConsist {ConsistId}, skipping", consistId);
                continue;
            }

            // A blank or null name in the latest row leaves the current name unchanged; it never
            // clears it.
            if (!string.IsNullOrWhiteSpace(change.Name))
                consist.UpdateName(change.Name);
            if (change.Address.HasValue)
                consist.UpdateConsistAddress(change.Address.Value);
            // Counts consists that were found, even when the latest change had neither a usable
            // name nor an address and nothing was updated.
            applied++;
        }

        return applied;
    }

    private async Task<int> AppendOperationalEventsAsync(SqliteConnection conn, Guid tenantId, Guid layoutId, CancellationToken ct)
    {
        // Workstation-side operational events appear in a separate, optional
        // staging table. We re-emit them as OperationsEvents so the cloud-side
        // audit trail matches what the workstation saw.
        var appended = 0;
        using var checkCmd = conn.CreateCommand();
        checkCmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='operational_events'";
        // The table is optional: a state.db without it yields 0 appended events rather than a
        // SqliteException.
        if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync(ct)) == 0) return 0;

        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, event_type, description, related_entity_id, created_at
            FROM operational_events
            ORDER BY created_at ASC
            """;

        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var eventIdStr = reader.GetString(0);
            if (!Guid.TryParse(eventIdStr, out var eventId)) continue;

            // Idempotency by Id
            var existing = await _context.OperationsEvents
                .AnyAsync(e => e.Id == eventId, ct);
            if (existing) continue;

            var eventType = reader.IsDBNull(1) ? "Unknown" : reader.GetString(1);
            // Null description and related id are serialized as JSON null fields rather than
            // omitted.
            var description = reader.IsDBNull(2) ? null : reader.GetString(2);
            var relatedEntityId = reader.IsDBNull(3) ? null : reader.GetString(3);

            var dataJson = JsonSerializer.Serialize(new
            {
                source = "offline_sync",
                originalEventId = eventIdStr,
                workstationEventType = eventType,
                description,
                relatedEntityId,
            });

            var ev = OperationsEvent.Create(
                layoutId: layoutId,
                organizationId: tenantId,
                eventType: OperationsEventType.Info,
                eventData: dataJson);
            // The workstation's original id becomes the event's Id, which is
            // what the idempotency check above relies on; it is also kept in
            // the DataJson payload for traceability.
            ev.OverrideId(eventId);
            _context.OperationsEvents.Add(ev);
            appended++;
        }

        return appended;
    }
}
