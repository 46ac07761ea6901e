/*
 * Packages a layout's saved state as a standalone SQLite database inside a zip archive.
 * ContributeAsync reads the layout's preferred saved-state row from the application database and
 * builds a fresh SQLite file at a temporary path, using the fixed schema in CreateTablesSql. It
 * writes one schema version row and at most one saved_layout_state row, leaving every other table
 * empty. It then copies the file into the archive as state.db and deletes the temporary file
 * whether or not the build or copy succeeded.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

public sealed class StateDbContentContributor : IRspkgContentContributor
{
    /// <summary>
    /// Written into schema_meta as text under the key data_schema_version, so version 1 is stored
    /// as "1".
    /// </summary>
    public const int DataSchemaVersion = 1;
    private readonly IApplicationDbContext _db;
    public StateDbContentContributor(IApplicationDbContext db) { _db = db; }
    public string Section => "state";
    public int Order => 5;

    /// <summary>
    /// All ten CREATE statements run as one command, because Microsoft.Data.Sqlite executes each
    /// statement in the command text in turn, so every table exists before any insert.
    /// </summary>
    private const string CreateTablesSql = """
CREATE TABLE schema_meta (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE TABLE odometer_updates (
    id TEXT PRIMARY KEY,
    loco_id TEXT NOT NULL,
    delta_miles REAL NOT NULL,
    created_at TEXT NOT NULL
);
CREATE TABLE calibration_runs (
    id TEXT PRIMARY KEY,
    loco_id TEXT NOT NULL,
    method TEXT,
    run_at TEXT NOT NULL
);
CREATE TABLE session_logs (
    id TEXT PRIMARY KEY,
    layout_id TEXT NOT NULL,
    started_at TEXT,
    ended_at TEXT,
    duration_minutes REAL,
    turnouts_thrown INTEGER DEFAULT 0,
    routes_set INTEGER DEFAULT 0,
    trains_operated INTEGER DEFAULT 0,
    total_scale_miles REAL DEFAULT 0
);
CREATE TABLE consist_changes (
    id TEXT PRIMARY KEY,
    consist_id TEXT NOT NULL,
    name TEXT,
    consist_address INTEGER DEFAULT 0,
    created_at TEXT NOT NULL
);
CREATE TABLE operational_events (
    id TEXT PRIMARY KEY,
    event_type TEXT NOT NULL,
    description TEXT,
    related_entity_id TEXT,
    created_at TEXT NOT NULL
);
CREATE TABLE pending_changes (
    id TEXT PRIMARY KEY,
    change_type INTEGER NOT NULL,
    payload_json TEXT NOT NULL,
    created_at TEXT NOT NULL
);
CREATE TABLE block_occupancy_log (
    id TEXT PRIMARY KEY,
    block_id TEXT NOT NULL,
    is_occupied INTEGER NOT NULL,
    train_name TEXT,
    timestamp TEXT NOT NULL
);
CREATE TABLE maintenance_alerts (
    id TEXT PRIMARY KEY,
    loco_id TEXT NOT NULL,
    alert_type TEXT NOT NULL,
    description TEXT,
    created_at TEXT NOT NULL
);
CREATE TABLE saved_layout_state (
    id TEXT PRIMARY KEY,
    layout_id TEXT NOT NULL,
    name TEXT,
    state_json TEXT NOT NULL,
    fast_clock_time TEXT NOT NULL,
    is_canonical INTEGER NOT NULL
);
""";

    /// <summary>
    /// Sorting the boolean descending puts canonical rows first, and ties go to the newest
    /// CreatedAt. If the layout has no saved state, saved is null and only schema_meta gets a row.
    /// </summary>
    public async Task ContributeAsync(ZipArchive archive, Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // Pull the layout's canonical (or most recent) saved state.
        var saved = await _db.SavedLayoutStates.AsNoTracking()
            .Where(s => s.LayoutId == layoutId)
            .OrderByDescending(s => s.IsCanonical)
            .ThenByDescending(s => s.CreatedAt)
            .Select(s => new { s.Id, s.LayoutId, s.Name, s.StateJson, s.FastClockTime, s.IsCanonical })
            .FirstOrDefaultAsync(ct);

        // GetTempFileName creates an empty file, and SQLite treats a zero-length file as a new
        // database, so the schema can be created straight into it.
        var tmp = Path.GetTempFileName();
        try
        {
            // 1) Build the SQLite file locally.
            using (var conn = new SqliteConnection($"Data Source={tmp}"))
            {
                await conn.OpenAsync(ct);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = CreateTablesSql;
                    await cmd.ExecuteNonQueryAsync(ct);
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO schema_meta (key, value) VALUES ('data_schema_version', $v);";
                    cmd.Parameters.AddWithValue("$v", DataSchemaVersion.ToString());
                    await cmd.ExecuteNonQueryAsync(ct);
                }
                if (saved is not null)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "INSERT INTO saved_layout_state (id, layout_id, name, state_json, fast_clock_time, is_canonical)\r\n" +
                            "VALUES ($id, $layout, $name, $state, $clock, $canon);";
                        cmd.Parameters.AddWithValue("$id", saved.Id.ToString());
                        cmd.Parameters.AddWithValue("$layout", saved.LayoutId.ToString());
                        // A null Name becomes SQL NULL, while a null StateJson becomes an empty
                        // string because state_json is declared NOT NULL.
                        cmd.Parameters.AddWithValue("$name", (object?)saved.Name ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("$state", saved.StateJson ?? string.Empty);
                        // The "o" format writes round-trip ISO 8601 text, keeping the full
                        // precision of the clock value.
                        cmd.Parameters.AddWithValue("$clock", saved.FastClockTime.ToString("o"));
                        // SQLite has no boolean type, so the flag is stored as 1 or 0 to match the
                        // INTEGER column.
                        cmd.Parameters.AddWithValue("$canon", saved.IsCanonical ? 1 : 0);
                        await cmd.ExecuteNonQueryAsync(ct);
                    }
                }
            }

            // 2) Stream the SQLite file into the archive.
            var entry = archive.CreateEntry("state.db");
            // The copy starts only after the connection's using block has been disposed, so the
            // file is read once all writes to it are finished.
            await using var entryStream = entry.Open();
            await using var fs = File.OpenRead(tmp);
            await fs.CopyToAsync(entryStream, ct);
        }
        finally
        {
            // Runs on both the success and failure paths, including cancellation, so the temporary
            // file is deleted either way.
            File.Delete(tmp);
        }
    }
}
