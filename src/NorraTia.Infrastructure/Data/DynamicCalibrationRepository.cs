/*
 * Writes and reads dynamic calibration data in SQL Server through raw SQL rather than mapped
 * entities. Measurements and their per-locomotive attribution rows are split into
 * parameter-bounded multi-row INSERT batches by two static builders and run in one transaction,
 * measurements first. Reads open the context's connection and map ADO.NET readers by column
 * ordinal. Profile rows are upserted with MERGE, loaded and archived by toggling IsActive, and
 * only active rows are ever matched or returned. The health trend combines three queries on one
 * connection and classifies the anomaly rate.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Data;

/// <summary>
/// Ef repository for dynamic calibration persistence.
/// Uses batch INSERT.
/// </summary>
public class DynamicCalibrationRepository : IDynamicCalibrationRepository
{
    /// <summary>
    /// Every public method creates and disposes its own context from this factory, so no context or
    /// connection is kept between calls and concurrent calls never share one.
    /// </summary>
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly ILogger<DynamicCalibrationRepository> _logger;

    /// <summary>Rows per SQL batch (21 params/row, well under the 2,100-param ceiling).</summary>
    internal const int MeasurementColumnsPerRow = 21;
    /// <summary>
    /// 90 rows × 21 parameters = 1,890 per statement. The builder computes placeholder numbers from
    /// MeasurementColumnsPerRow, so adding or removing a column means changing this constant and
    /// possibly the row count.
    /// </summary>
    internal const int MeasurementRowsPerBatch = 90;
    internal const int AttributionColumnsPerRow = 6;
    /// <summary>
    /// 300 rows × 6 parameters = 1,800 per statement, also below the SQL Server limit of 2,100.
    /// </summary>
    internal const int AttributionRowsPerBatch = 300;

    public DynamicCalibrationRepository(
        IDbContextFactory<TenantDbContext> contextFactory,
        ILogger<DynamicCalibrationRepository> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    // ── Measurement persistence ───────────────────────────────────────────

    public async Task PersistMeasurementsAsync(
        Guid organizationId,
        IReadOnlyList<DynamicCalibrationMeasurement> measurements,
        IReadOnlyDictionary<Guid, IReadOnlyList<LocoAttributionRecord>> attributions,
        CancellationToken cancellationToken = default)
    {
        // An empty list returns before any context is created. Attributions are only written for
        // measurements in this list, so they are skipped too.
        if (measurements.Count == 0) return;

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Batch INSERT measurements.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        // One transaction covers both loops, so a failing batch in either loop leaves no
        // measurements and no attributions. Attribution rows carry the MeasurementId values
        // inserted by the first loop, which is why that loop runs first.
        try
        {
            // Insert measurements in bounded sub-batches (2,100-param ceiling).
            foreach (var (sql, p) in BuildMeasurementInsertBatches(organizationId, measurements))
            {
                // The SQL uses @p0, @p1, … directly. These match the names EF Core gives to
                // positional values, so array element k binds to @pk. Numbering restarts at 0 in
                // each batch because each batch is its own command.
                await context.Database.ExecuteSqlRawAsync(sql, p, cancellationToken);
            }

            // Insert attributions in bounded sub-batches.
            foreach (var (sql, p) in BuildAttributionInsertBatches(measurements, attributions))
            {
                await context.Database.ExecuteSqlRawAsync(sql, p, cancellationToken);
            }

            // Commit happens only after every batch has succeeded. The success log follows the
            // commit, so it is written only for data that was actually committed.
            await transaction.CommitAsync(cancellationToken);
            _logger.LogInformation(
                "Persisted {Count} dynamic calibration measurements with attributions",
                measurements.Count);
        }
        catch (Exception ex)
        {
            // The rollback undoes whichever batches had already run before the failure.
            await transaction.RollbackAsync(cancellationToken);
            _logger.LogError(ex,
                "Failed to persist {Count} dynamic calibration measurements",
                measurements.Count);
            // A bare throw rethrows the original exception with its stack, so callers still see
            // the failure after it has been rolled back and logged.
            throw;
        }
    }

    /// <summary>Build bounded measurement INSERT sub-batches (21 params/row).</summary>
    internal static IReadOnlyList<(string Sql, object[] Params)> BuildMeasurementInsertBatches(
        Guid organizationId,
        IReadOnlyList<DynamicCalibrationMeasurement> measurements)
    {
        var batches = new List<(string Sql, object[] Params)>();
        // The loop walks the list in chunks of MeasurementRowsPerBatch. For 200 measurements, i
        // takes the values 0, 90 and 180, giving batches of 90, 90 and 20 rows.
        for (int i = 0; i < measurements.Count; i += MeasurementRowsPerBatch)
        {
            int rows = Math.Min(MeasurementRowsPerBatch, measurements.Count - i);
            // Capacity is exactly rows × 21 because every row adds exactly 21 values.
            var p = new List<object>(rows * MeasurementColumnsPerRow);
            var valueRows = new string[rows];
            for (int j = 0; j < rows; j++)
            {
                var m = measurements[i + j];
                // Row j uses placeholders @p{21j} through @p{21j+20}. For j = 2 the base is 42, so
                // the row binds @p42..@p62, and those are the 43rd to 63rd values in p.
                var b = j * MeasurementColumnsPerRow;
                valueRows[j] = $"(@p{b}, @p{b+1}, @p{b+2}, @p{b+3}, @p{b+4}, @p{b+5}, "
                             + $"@p{b+6}, @p{b+7}, @p{b+8}, @p{b+9}, @p{b+10}, "
                             + $"@p{b+11}, @p{b+12}, @p{b+13}, @p{b+14}, "
                             + $"@p{b+15}, @p{b+16}, @p{b+17}, "
                             + $"@p{b+18}, @p{b+19}, @p{b+20})";
                // The order of these Adds must match both the column list in the INSERT and the
                // placeholder order above. Swapping two Adds silently stores values in the wrong
                // columns.
                p.Add(m.Id);
                p.Add(organizationId);
                p.Add(m.LayoutId);
                p.Add(m.TrainId);
                p.Add(m.ConsistHash);
                p.Add(m.LeadLocomotiveId);
                p.Add(m.EntryBlockId);
                p.Add(m.ExitBlockId);
                p.Add(m.ZoneDistanceFeet);
                p.Add(m.SpeedStep);
                p.Add(m.IsForward);
                // Nullable fields are added as plain null, which binds as NULL. EF Core has no type
                // mapping for a DBNull value and throws on it.
                p.Add(m.GradePercent);
                p.Add(m.GradeBucket);
                p.Add(m.EntryTimestampUtc);
                p.Add(m.ExitTimestampUtc);
                p.Add(m.TransitTimeMs);
                p.Add(m.MeasuredSpeedFps);
                p.Add(m.MeasuredSpeedMph);
                p.Add(m.IsAnomaly);
                p.Add(m.AnomalyReason);
                p.Add(m.CreatedAt);
            }
            // Each batch becomes one INSERT with all its row tuples joined by commas after VALUES,
            // paired with its flattened parameter array.
            batches.Add(($"INSERT INTO dbo.DynamicCalibrationMeasurements\r\n" +
              $"              (Id, OrganizationId, LayoutId, TrainId, ConsistHash, LeadLocomotiveId,\r\n" +
              $"               EntryBlockId, ExitBlockId, ZoneDistanceFeet, SpeedStep, IsForward,\r\n" +
              $"               GradePercent, GradeBucket, EntryTimestampUtc, ExitTimestampUtc,\r\n" +
              $"               TransitTimeMs, MeasuredSpeedFps, MeasuredSpeedMph,\r\n" +
              $"               IsAnomaly, AnomalyReason, CreatedAt)\r\n" +
              $"              VALUES {string.Join(",\n", valueRows)}", p.ToArray()));
        }
        return batches;
    }

    /// <summary>Build bounded attribution INSERT sub-batches (6 params/row).</summary>
    internal static IReadOnlyList<(string Sql, object[] Params)> BuildAttributionInsertBatches(
        IReadOnlyList<DynamicCalibrationMeasurement> measurements,
        IReadOnlyDictionary<Guid, IReadOnlyList<LocoAttributionRecord>> attributions)
    {
        // Pairs are flattened in measurement order, each attribution tagged with its measurement's
        // Id. A measurement with no dictionary entry adds nothing, and dictionary keys that match
        // no measurement are ignored. For example, two measurements with 3 and 2 locomotives give
        // 5 rows.
        var flat = new List<(Guid MeasurementId, LocoAttributionRecord Attribution)>();
        foreach (var m in measurements)
        {
            if (attributions.TryGetValue(m.Id, out var locoAttributions))
            {
                foreach (var la in locoAttributions)
                {
                    flat.Add((m.Id, la));
                }
            }
        }

        var batches = new List<(string Sql, object[] Params)>();
        // With no attribution rows an empty list is returned, so the caller's second loop runs
        // zero times and only the measurements are committed.
        if (flat.Count == 0) return batches;

        for (int i = 0; i < flat.Count; i += AttributionRowsPerBatch)
        {
            // Same chunking as for measurements. For example, 650 flattened rows give batches of
            // 300, 300 and 50.
            int rows = Math.Min(AttributionRowsPerBatch, flat.Count - i);
            var p = new List<object>(rows * AttributionColumnsPerRow);
            var valueRows = new string[rows];
            for (int j = 0; j < rows; j++)
            {
                var (measId, la) = flat[i + j];
                // Row j binds @p{6j}..@p{6j+5}. For example, j = 10 uses @p60..@p65.
                var b = j * AttributionColumnsPerRow;
                valueRows[j] = $"(@p{b}, @p{b+1}, @p{b+2}, @p{b+3}, @p{b+4}, @p{b+5})";
                p.Add(measId);
                p.Add(la.LocomotiveId);
                p.Add(la.PositionInConsist);
                p.Add(la.Orientation);
                p.Add(la.ConsistRole);
                p.Add(la.WasRunningDccFwd);
            }
            batches.Add(($"INSERT INTO dbo.DynamicCalibrationLocoAttribution\r\n" +
              $"              (MeasurementId, LocomotiveId, PositionInConsist, Orientation, ConsistRole, WasRunningDccFwd)\r\n" +
              $"              VALUES {string.Join(",\n", valueRows)}", p.ToArray()));
        }
        return batches;
    }

    public async Task<IReadOnlyList<DynamicCalibrationMeasurement>> GetLocomotiveMeasurementsAsync(
        Guid layoutId,
        Guid locomotiveId,
        int maxCount = 50,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var connection = context.Database.GetDbConnection();
        // The command runs on the context's underlying connection, bypassing EF query translation.
        // The connection has to be opened here before ExecuteReaderAsync.
        await connection.OpenAsync(cancellationToken);

        var results = new List<DynamicCalibrationMeasurement>();
        await using var cmd = connection.CreateCommand();
        // LayoutId is not selected. It is filled from the argument below, since the WHERE clause
        // fixes it to that value.
        cmd.CommandText = @"
            SELECT TOP (@maxCount)
                m.Id, m.TrainId, m.ConsistHash, m.LeadLocomotiveId,
                m.EntryBlockId, m.ExitBlockId, m.ZoneDistanceFeet,
                m.SpeedStep, m.IsForward, m.GradePercent, m.GradeBucket,
                m.EntryTimestampUtc, m.ExitTimestampUtc, m.TransitTimeMs,
                m.MeasuredSpeedFps, m.MeasuredSpeedMph,
                m.IsAnomaly, m.AnomalyReason, m.CreatedAt
            FROM dbo.DynamicCalibrationMeasurements m
            INNER JOIN dbo.DynamicCalibrationLocoAttribution a ON a.MeasurementId = m.Id
            WHERE a.LocomotiveId = @locoId AND m.LayoutId = @layoutId
            ORDER BY m.CreatedAt DESC";
        // Parameters are added with explicit names matching the placeholders in the command text,
        // so their order does not matter here.
        cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@maxCount", maxCount));
        cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@locoId", locomotiveId));
        cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@layoutId", layoutId));

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // Ordinals follow the SELECT list. Only GradePercent, MeasuredSpeedFps,
            // MeasuredSpeedMph and AnomalyReason are checked for NULL; a NULL in any other column
            // makes its getter throw. GradePercent is read as decimal and narrowed to float.
            results.Add(new DynamicCalibrationMeasurement
            {
                Id = reader.GetGuid(0),
                LayoutId = layoutId,
                TrainId = reader.GetGuid(1),
                ConsistHash = reader.GetString(2),
                LeadLocomotiveId = reader.GetGuid(3),
                EntryBlockId = reader.GetString(4),
                ExitBlockId = reader.GetString(5),
                ZoneDistanceFeet = reader.GetDecimal(6),
                SpeedStep = reader.GetInt32(7),
                IsForward = reader.GetBoolean(8),
                GradePercent = reader.IsDBNull(9) ? null : (float)reader.GetDecimal(9),
                GradeBucket = reader.GetString(10),
                EntryTimestampUtc = reader.GetDateTime(11),
                ExitTimestampUtc = reader.GetDateTime(12),
                TransitTimeMs = reader.GetDecimal(13),
                MeasuredSpeedFps = reader.IsDBNull(14) ? null : reader.GetDecimal(14),
                MeasuredSpeedMph = reader.IsDBNull(15) ? null : reader.GetDecimal(15),
                IsAnomaly = reader.GetBoolean(16),
                AnomalyReason = reader.IsDBNull(17) ? null : reader.GetString(17),
                CreatedAt = reader.GetDateTime(18),
            });
        }

        return results;
    }

    // ── Profile management ────────────────────────────────────────────────

    public async Task UpsertProfileEntryAsync(
        Guid organizationId,
        Guid layoutId,
        string consistHash,
        string? consistDescription,
        int speedStep,
        bool isForward,
        string gradeBucket,
        decimal ewmaSpeedFps,
        decimal ewmaSpeedMph,
        int measurementCount,
        DateTime lastMeasurementUtc,
        decimal? worstCase1,
        decimal? worstCase2,
        decimal? worstCase3,
        decimal? safetyFloorFps,
        decimal confidenceLevel,
        CancellationToken cancellationToken = default)
    {
        // The MERGE matches on ConsistHash, LayoutId, SpeedStep, IsForward and GradeBucket among
        // active rows only, so an archived row never matches and a new active row is inserted. The
        // trailing arguments bind by position: consistHash is @p0 and organizationId is @p15.
        // OrganizationId is written only on insert, while ConsistDescription (@p14) is overwritten
        // on every update, including with null.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // MERGE for idempotent upsert (partial use in profiles).
        await context.Database.ExecuteSqlRawAsync(
            @"MERGE dbo.DynamicCalibrationProfiles AS target
              USING (SELECT @p0 AS ConsistHash, @p1 AS LayoutId, @p2 AS SpeedStep,
                            @p3 AS IsForward, @p4 AS GradeBucket, 1 AS IsActive) AS source
              ON target.ConsistHash = source.ConsistHash
                 AND target.LayoutId = source.LayoutId
                 AND target.SpeedStep = source.SpeedStep
                 AND target.IsForward = source.IsForward
                 AND target.GradeBucket = source.GradeBucket
                 AND target.IsActive = 1
              WHEN MATCHED THEN UPDATE SET
                  EwmaSpeedFps = @p5, EwmaSpeedMph = @p6,
                  MeasurementCount = @p7, LastMeasurementUtc = @p8,
                  WorstCase1Fps = @p9, WorstCase2Fps = @p10, WorstCase3Fps = @p11,
                  SafetyFloorFps = @p12, ConfidenceLevel = @p13,
                  ConsistDescription = @p14, UpdatedAt = SYSUTCDATETIME()
              WHEN NOT MATCHED THEN INSERT
                  (OrganizationId, LayoutId, ConsistHash, ConsistDescription,
                   SpeedStep, IsForward, GradeBucket,
                   EwmaSpeedFps, EwmaSpeedMph, MeasurementCount, LastMeasurementUtc,
                   WorstCase1Fps, WorstCase2Fps, WorstCase3Fps, SafetyFloorFps,
                   ConfidenceLevel, IsActive)
              VALUES
                  (@p15, @p1, @p0, @p14,
                   @p2, @p3, @p4,
                   @p5, @p6, @p7, @p8,
                   @p9, @p10, @p11, @p12,
                   @p13, 1);",
            consistHash, layoutId, speedStep, isForward, gradeBucket,
            ewmaSpeedFps, ewmaSpeedMph, measurementCount, lastMeasurementUtc,
            worstCase1, worstCase2, worstCase3, safetyFloorFps,
            confidenceLevel, consistDescription, organizationId);
    }

    /// <summary>
    /// Only active profile rows for the consist and layout are returned, in no guaranteed order.
    /// </summary>
    public async Task<IReadOnlyList<DynamicProfileEntry>> LoadProfileEntriesAsync(
        Guid layoutId,
        string consistHash,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var connection = context.Database.GetDbConnection();
        await connection.OpenAsync(cancellationToken);

        var results = new List<DynamicProfileEntry>();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            SELECT SpeedStep, IsForward, GradeBucket,
                   EwmaSpeedFps, EwmaSpeedMph, MeasurementCount,
                   SafetyFloorFps, LastMeasurementUtc
            FROM dbo.DynamicCalibrationProfiles
            WHERE ConsistHash = @hash AND LayoutId = @layoutId AND IsActive = 1";
        cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@hash", consistHash));
        cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@layoutId", layoutId));

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            results.Add(new DynamicProfileEntry
            {
                SpeedStep = reader.GetInt32(0),
                IsForward = reader.GetBoolean(1),
                GradeBucket = reader.GetString(2),
                EwmaSpeedFps = reader.GetDecimal(3),
                EwmaSpeedMph = reader.GetDecimal(4),
                MeasurementCount = reader.GetInt32(5),
                SafetyFloorFps = reader.IsDBNull(6) ? 0m : reader.GetDecimal(6),
                LastMeasurementUtc = reader.GetDateTime(7),
            });
        }

        return results;
    }

    /// <summary>
    /// Every active row for the consist and layout becomes inactive and gets a new UpdatedAt. Rows
    /// that are already inactive are untouched. Afterwards LoadProfileEntriesAsync returns nothing
    /// for that hash, and the next upsert inserts fresh rows.
    /// </summary>
    public async Task ArchiveProfileAsync(
        Guid layoutId,
        string consistHash,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await context.Database.ExecuteSqlRawAsync(
            @"UPDATE dbo.DynamicCalibrationProfiles
              SET IsActive = 0, UpdatedAt = SYSUTCDATETIME()
              WHERE ConsistHash = @p0 AND LayoutId = @p1 AND IsActive = 1",
            consistHash, layoutId);
    }

    // ── Health trend ────────────────────────────────────────────

    public async Task<LocomotiveHealthTrend> GetLocomotiveHealthTrendAsync(
        Guid layoutId,
        Guid locomotiveId,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var connection = context.Database.GetDbConnection();
        // All three commands below share this single opened connection and run one after another.
        await connection.OpenAsync(cancellationToken);

        // Load aggregate stats
        int totalMeasurements = 0;
        int anomalyCount = 0;
        var consistHashes = new List<string>();
        DateTime? lastMeasurement = null;

        // Each command and its reader sit in their own using block, so a reader is disposed before
        // the next command executes. A SQL Server connection without MARS allows only one open
        // reader at a time.
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"
                SELECT COUNT(*), SUM(CASE WHEN m.IsAnomaly = 1 THEN 1 ELSE 0 END),
                       MAX(m.CreatedAt)
                FROM dbo.DynamicCalibrationMeasurements m
                INNER JOIN dbo.DynamicCalibrationLocoAttribution a ON a.MeasurementId = m.Id
                WHERE a.LocomotiveId = @locoId AND m.LayoutId = @layoutId";
            cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@locoId", locomotiveId));
            cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@layoutId", layoutId));

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            // The aggregate query always returns one row. With no matching measurements COUNT is 0
            // while SUM and MAX are NULL, which is why those two are checked.
            if (await reader.ReadAsync(cancellationToken))
            {
                totalMeasurements = reader.GetInt32(0);
                anomalyCount = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                lastMeasurement = reader.IsDBNull(2) ? null : reader.GetDateTime(2);
            }
        }

        // Load distinct consist hashes
        await using (var cmd = connection.CreateCommand())
        {
            // Each distinct consist hash seen in this locomotive's measurements on the layout, in
            // no guaranteed order.
            cmd.CommandText = @"
                SELECT DISTINCT m.ConsistHash
                FROM dbo.DynamicCalibrationMeasurements m
                INNER JOIN dbo.DynamicCalibrationLocoAttribution a ON a.MeasurementId = m.Id
                WHERE a.LocomotiveId = @locoId AND m.LayoutId = @layoutId";
            cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@locoId", locomotiveId));
            cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@layoutId", layoutId));

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                consistHashes.Add(reader.GetString(0));
        }

        // Load last 100 measurements, most recent first
        var trendPoints = new List<HealthTrendPoint>();
        await using (var cmd = connection.CreateCommand())
        {
            // The 100 newest measurements, newest first. MeasuredSpeedFps is selected but the loop
            // below does not read it.
            cmd.CommandText = @"
                SELECT TOP (100) m.CreatedAt, m.SpeedStep, m.IsForward,
                       m.ConsistHash, m.IsAnomaly, m.MeasuredSpeedFps
                FROM dbo.DynamicCalibrationMeasurements m
                INNER JOIN dbo.DynamicCalibrationLocoAttribution a ON a.MeasurementId = m.Id
                WHERE a.LocomotiveId = @locoId AND m.LayoutId = @layoutId
                ORDER BY m.CreatedAt DESC";
            cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@locoId", locomotiveId));
            cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@layoutId", layoutId));

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                trendPoints.Add(new HealthTrendPoint
                {
                    TimestampUtc = reader.GetDateTime(0),
                    SpeedStep = reader.GetInt32(1),
                    IsForward = reader.GetBoolean(2),
                    ConsistHash = reader.GetString(3),
                    IsAnomaly = reader.GetBoolean(4),
                    DeviationFromStaticPercent = 0m, // requires static profile lookup — not computed here
                });
            }
        }

        // Percentage of anomalous measurements, computed in decimal after the cast. For example, 7
        // anomalies in 40 measurements give 17.5. Zero measurements yields 0 instead of dividing
        // by zero.
        var anomalyRate = totalMeasurements > 0
            ? (decimal)anomalyCount / totalMeasurements * 100m
            : 0m;

        // Fewer than 10 measurements gives "Insufficient Data" whatever the rate. Otherwise a rate
        // above 20 is Degraded and above 10 is Watch. Exactly 20 is Watch, exactly 10 is Healthy,
        // and 17.5 with 40 measurements is Watch.
        var status = totalMeasurements < 10 ? "Insufficient Data"
            : anomalyRate > 20m ? "Degraded"
            : anomalyRate > 10m ? "Watch"
            : "Healthy";

        // TotalMeasurements counts every matching measurement, while TrendPoints holds at most the
        // 100 newest.
        return new LocomotiveHealthTrend
        {
            LocomotiveId = locomotiveId,
            TotalMeasurements = totalMeasurements,
            AnomalyCount = anomalyCount,
            AnomalyRate = anomalyRate,
            AverageDeviationFromStatic = 0m, // static profile comparison requires app-level join
            HealthStatus = status,
            TrendPoints = trendPoints,
            ConsistHashes = consistHashes,
            LastMeasurementUtc = lastMeasurement,
        };
    }
}
