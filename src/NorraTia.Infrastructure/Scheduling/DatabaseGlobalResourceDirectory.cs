/*
 * Keeps the cluster directory as rows of a single table, found by Kind and Name. Each call opens
 * and disposes its own context. TrySaveAsync turns a DbUpdateException into false. Callers then
 * either accept that another instance already did the same work, refuse (leadership), or, in
 * UpsertAsync, read again and write once more. Liveness rests on ExpiresAt compared with the
 * caller's DateTime.UtcNow. Readers skip expired rows, while expired instance rows are deleted
 * when an instance registers. After each insert, a job's execution entries are trimmed to the
 * newest ExecutionWindow.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Jobs;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Scheduling;

/// <summary>
/// Global resource directory over the shared database (the ClusterDirectoryEntries table): instance
/// registrations and the leadership lease lapse at their ExpiresAt, job definitions and the last
/// <see cref="ExecutionWindow"/> executions of each job are kept as JSON. Each call opens its own
/// context, because the scheduler and the cluster instance service are singletons.
/// </summary>
public class DatabaseGlobalResourceDirectory(IDbContextFactory<TenantDbContext> contextFactory) : IGlobalResourceDirectory
{
    /// <summary>
    /// The Kind values separate the row types sharing the table; every query below filters on one
    /// of them.
    /// </summary>
    private const string InstanceKind = "Instance";
    private const string LeaderKind = "Leader";
    private const string JobKind = "Job";
    private const string ExecutionKind = "Execution";
    /// <summary>
    /// The lease is always read and written under this one fixed Name.
    /// </summary>
    private const string LeaderName = "leader";

    /// <summary>Executions kept per job; older ones stay in the durable JobExecutionLogs only.</summary>
    public const int ExecutionWindow = 100;

    /// <summary>
    /// Shared by every call; the converter handles properties of type Type, such as
    /// JobDefinition.JobType.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new TypeNameConverter() } };

    // ── Instance Registry Operations ─────────────────────────────────────

    public async Task RegisterInstanceAsync(string instanceId, ClusterInstanceInfo metadata, TimeSpan heartbeatTtl, CancellationToken cancellationToken = default)
    {
        // The purge uses its own context, disposed before UpsertAsync opens another, so the two
        // steps save independently.
        await using (var db = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            // Registrations of instances that stopped without unregistering are dropped here; if
            // another instance dropped them first, that is as good.
            var now = DateTime.UtcNow;
            // This instance's own row is excluded even when expired, so the upsert below
            // overwrites it in place instead of deleting it and adding it back.
            db.ClusterDirectoryEntries.RemoveRange(await db.ClusterDirectoryEntries
                .Where(e => e.Kind == InstanceKind && e.Name != instanceId && e.ExpiresAt <= now)
                .ToListAsync(cancellationToken));
            // The result is ignored; a failed purge does not stop the registration.
            await TrySaveAsync(db, cancellationToken);
        }
        await UpsertAsync(InstanceKind, instanceId, JsonSerializer.Serialize(metadata, JsonOptions), heartbeatTtl, cancellationToken);
    }

    /// <summary>False when the registration has lapsed or is gone, so the caller registers again.</summary>
    public async Task<bool> HeartbeatInstanceAsync(string instanceId, ClusterInstanceInfo metadata, TimeSpan heartbeatTtl, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTime.UtcNow;
        // Loaded tracked, so the changes below are written by the save.
        var entry = await FindAsync(db, InstanceKind, instanceId, cancellationToken);
        // A lapsed row is not extended: false makes the caller register again, and that rewrites
        // it through the upsert.
        if (entry == null || entry.ExpiresAt <= now)
            return false;
        entry.Value = JsonSerializer.Serialize(metadata, JsonOptions);
        entry.ExpiresAt = now + heartbeatTtl;
        entry.Timestamp = now;
        // A save conflict also yields false, which likewise leads the caller to register again.
        return await TrySaveAsync(db, cancellationToken);
    }

    public async Task UnregisterInstanceAsync(string instanceId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var entry = await FindAsync(db, InstanceKind, instanceId, cancellationToken);
        if (entry == null)
            return;
        db.ClusterDirectoryEntries.Remove(entry);
        // The result is ignored: if another instance removed the row first, the outcome is the
        // same.
        await TrySaveAsync(db, cancellationToken);
    }

    public async Task<IReadOnlyList<ClusterInstanceInfo>> GetActiveInstancesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTime.UtcNow;
        // Read once, so each instance is checked against the same live leader; IsLeader is
        // computed here and never stored.
        var leader = await LeaderAsync(db, now, cancellationToken);
        var values = await db.ClusterDirectoryEntries.AsNoTracking()
            .Where(e => e.Kind == InstanceKind && e.ExpiresAt > now)
            .Select(e => e.Value)
            .ToListAsync(cancellationToken);
        return values
            .Select(v => JsonSerializer.Deserialize<ClusterInstanceInfo>(v, JsonOptions)!)
            .Select(i => i with { IsLeader = i.InstanceId == leader })
            .ToList();
    }

    public async Task<string?> GetLeaderAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await LeaderAsync(db, DateTime.UtcNow, cancellationToken);
    }

    /// <summary>
    /// Takes the lease when nobody holds it or the holder's lease has lapsed, and renews it for the
    /// holder. The write only lands if the lease is unchanged since it was read; if another instance
    /// wrote it first, this one is refused.
    /// </summary>
    public async Task<bool> TryBecomeLeaderAsync(string instanceId, TimeSpan leadershipTtl, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTime.UtcNow;
        var lease = await FindAsync(db, LeaderKind, LeaderName, cancellationToken);
        // With no lease row, one is added; if two instances add it at once, the save of the slower
        // one fails and it gets false.
        if (lease == null)
            db.ClusterDirectoryEntries.Add(lease = new ClusterDirectoryEntry { Kind = LeaderKind, Name = LeaderName });
        else if (lease.Value != instanceId && lease.ExpiresAt > now)
            return false;
        lease.Value = instanceId;
        lease.ExpiresAt = now + leadershipTtl;
        lease.Timestamp = now;
        // True only when the save lands, so a caller that lost the race is not told it leads.
        return await TrySaveAsync(db, cancellationToken);
    }

    // ── Job Definition Operations ─────────────────────────────────

    public Task RegisterJobAsync(JobDefinition definition, CancellationToken cancellationToken = default) =>
        SaveJobAsync(definition, cancellationToken);

    /// <summary>
    /// Same write as RegisterJobAsync: both upsert, so registering an existing job overwrites it.
    /// </summary>
    public Task UpdateJobAsync(JobDefinition definition, CancellationToken cancellationToken = default) =>
        SaveJobAsync(definition, cancellationToken);

    public async Task UnregisterJobAsync(string jobName, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var entry = await FindAsync(db, JobKind, jobName, cancellationToken);
        if (entry == null)
            return;
        db.ClusterDirectoryEntries.Remove(entry);
        // The result is ignored; a row already removed elsewhere gives the same outcome.
        await TrySaveAsync(db, cancellationToken);
    }

    public async Task<IReadOnlyList<JobDefinition>> GetAllJobsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Ordered by job name, so the list comes back in a stable order. Job rows have no
        // ExpiresAt and are never filtered as expired.
        var values = await db.ClusterDirectoryEntries.AsNoTracking()
            .Where(e => e.Kind == JobKind)
            .OrderBy(e => e.Name)
            .Select(e => e.Value)
            .ToListAsync(cancellationToken);
        return values.Select(v => JsonSerializer.Deserialize<JobDefinition>(v, JsonOptions)!).ToList();
    }

    public async Task<JobDefinition?> GetJobAsync(string jobName, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var entry = await FindAsync(db, JobKind, jobName, cancellationToken);
        // Null when no job of that name is stored.
        return entry == null ? null : JsonSerializer.Deserialize<JobDefinition>(entry.Value, JsonOptions);
    }

    // ── Execution Tracking Operations ───────────────────────────

    public async Task RecordExecutionAsync(JobExecution execution, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Name is the execution id, JobName keeps the job for the per-job trim, and Timestamp is
        // the start time, which all execution reads sort by.
        db.ClusterDirectoryEntries.Add(new ClusterDirectoryEntry
        {
            Kind = ExecutionKind,
            Name = execution.ExecutionId,
            JobName = execution.JobName,
            Value = JsonSerializer.Serialize(execution, JsonOptions),
            Timestamp = execution.StartedAt
        });
        // A plain save, so a failure here throws to the caller. The row is saved before the trim,
        // so the new execution counts inside the window.
        await db.SaveChangesAsync(cancellationToken);

        // Executions past the window are dropped; if another instance dropped them first, that is
        // as good.
        db.ClusterDirectoryEntries.RemoveRange(await db.ClusterDirectoryEntries
            .Where(e => e.Kind == ExecutionKind && e.JobName == execution.JobName)
            .OrderByDescending(e => e.Timestamp)
            .Skip(ExecutionWindow)
            .ToListAsync(cancellationToken));
        await TrySaveAsync(db, cancellationToken);
    }

    public async Task<IReadOnlyList<JobExecution>> GetJobExecutionsAsync(string jobName, int count = 50, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // ExecutionsAsync adds the Kind filter, so filtering on JobName alone is enough here.
        return await ExecutionsAsync(db.ClusterDirectoryEntries.Where(e => e.JobName == jobName), count, cancellationToken);
    }

    public async Task<IReadOnlyList<JobExecution>> GetRecentExecutionsAsync(int count = 100, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await ExecutionsAsync(db.ClusterDirectoryEntries, count, cancellationToken);
    }

    // ── Cluster Health Operations ────────────────────────────────

    /// <summary>Healthy while at least one instance is registered and live.</summary>
    public async Task<ClusterHealthStatus> GetClusterHealthAsync(CancellationToken cancellationToken = default)
    {
        // Each helper opens its own context, so the instance, job and execution counts are read at
        // slightly different moments.
        var instances = await GetActiveInstancesAsync(cancellationToken);
        var jobs = await GetAllJobsAsync(cancellationToken);
        var hourAgo = DateTime.UtcNow.AddHours(-1);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // int.MaxValue takes every execution of the last hour, but only those still within each
        // job's window of entries.
        var lastHour = await ExecutionsAsync(db.ClusterDirectoryEntries.Where(e => e.Timestamp >= hourAgo), int.MaxValue, cancellationToken);
        var failed = lastHour.Count(e => !e.Success);

        var warnings = new List<string>();
        if (instances.Count == 0)
            warnings.Add("No active instances");
        if (failed > 0)
            warnings.Add($"{failed} job execution(s) failed in the last hour");

        // Healthy depends only on live instances; failed executions add a warning but do not
        // change IsHealthy.
        return new ClusterHealthStatus
        {
            IsHealthy = instances.Count > 0,
            ActiveInstances = instances.Count,
            RegisteredJobs = jobs.Count,
            RunningJobs = jobs.Count(j => j.Status == JobStatus.Running),
            FailedJobsLastHour = failed,
            LeaderInstanceId = instances.FirstOrDefault(i => i.IsLeader)?.InstanceId,
            Warnings = warnings
        };
    }

    /// <summary>
    /// A null ttl leaves ExpiresAt null, so job definitions never lapse.
    /// </summary>
    private Task SaveJobAsync(JobDefinition definition, CancellationToken cancellationToken) =>
        UpsertAsync(JobKind, definition.JobName, JsonSerializer.Serialize(definition, JsonOptions), null, cancellationToken);

    /// <summary>
    /// Writes the entry, adding it if it is missing. When another instance wrote or added the same
    /// entry in between, the write is made once more over what that instance left.
    /// </summary>
    private async Task UpsertAsync(string kind, string name, string value, TimeSpan? ttl, CancellationToken cancellationToken)
    {
        // At most two passes: the first save may fail and is retried once, while a failure of the
        // second save throws.
        for (var attempt = 1; ; attempt++)
        {
            // A fresh context on each pass, so the retry reads the row the other instance wrote
            // instead of stale tracked state.
            await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
            var entry = await FindAsync(db, kind, name, cancellationToken);
            if (entry == null)
                db.ClusterDirectoryEntries.Add(entry = new ClusterDirectoryEntry { Kind = kind, Name = name });
            var now = DateTime.UtcNow;
            entry.Value = value;
            // now + null is null, so entries written without a ttl have no expiry.
            entry.ExpiresAt = now + ttl;
            entry.Timestamp = now;
            if (attempt > 1)
            {
                await db.SaveChangesAsync(cancellationToken);
                return;
            }
            if (await TrySaveAsync(db, cancellationToken))
                return;
        }
    }

    /// <summary>
    /// Returns a tracked entry, so callers can change or remove it and then save.
    /// </summary>
    private static Task<ClusterDirectoryEntry?> FindAsync(TenantDbContext db, string kind, string name, CancellationToken cancellationToken) =>
        db.ClusterDirectoryEntries.FirstOrDefaultAsync(e => e.Kind == kind && e.Name == name, cancellationToken);

    /// <summary>
    /// Null when there is no lease row or it has expired.
    /// </summary>
    private static async Task<string?> LeaderAsync(TenantDbContext db, DateTime now, CancellationToken cancellationToken) =>
        await db.ClusterDirectoryEntries.AsNoTracking()
            .Where(e => e.Kind == LeaderKind && e.Name == LeaderName && e.ExpiresAt > now)
            .Select(e => e.Value)
            .FirstOrDefaultAsync(cancellationToken);

    private static async Task<IReadOnlyList<JobExecution>> ExecutionsAsync(
        IQueryable<ClusterDirectoryEntry> entries, int count, CancellationToken cancellationToken)
    {
        // Sorted and limited before the values are loaded, so only count JSON strings are read and
        // decoded.
        var values = await entries.AsNoTracking()
            .Where(e => e.Kind == ExecutionKind)
            .OrderByDescending(e => e.Timestamp)
            .Take(count)
            .Select(e => e.Value)
            .ToListAsync(cancellationToken);
        return values.Select(v => JsonSerializer.Deserialize<JobExecution>(v, JsonOptions)!).ToList();
    }

    /// <summary>
    /// Saves the change; false when another instance changed or removed the entry (or added the
    /// same one) since it was read.
    /// </summary>
    private static async Task<bool> TrySaveAsync(TenantDbContext db, CancellationToken cancellationToken)
    {
        // Catches DbUpdateException, which also covers concurrency failures; any other exception
        // passes to the caller.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (DbUpdateException)
        {
            return false;
        }
    }

    /// <summary>JobDefinition.JobType is written by its assembly-qualified name.</summary>
    private sealed class TypeNameConverter : JsonConverter<Type>
    {
        /// <summary>
        /// A name that cannot be resolved, or a null string, becomes typeof(object) rather than an
        /// error.
        /// </summary>
        public override Type Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            Type.GetType(reader.GetString() ?? string.Empty) ?? typeof(object);

        /// <summary>
        /// The assembly-qualified name lets Read resolve the type from assemblies other than the
        /// current one.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Type value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.AssemblyQualifiedName);
    }
}
