/*
 * Writes a layout's operations data into a zip archive as JSON entries under "operations/":
 * waybills, switch lists, train orders, timetable entries, roles, a scoring object, commodity
 * assignments and a readiness result. Each database read is untracked, skips rows whose DeletedAt
 * is set and is limited to the given organization. Each entry is written straight after its own
 * query, so a later failure leaves the earlier entries in the archive. The session ids loaded
 * first scope switch lists, train orders and timetable entries to this layout, since those rows
 * are matched by session rather than by layout id.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

public sealed class OperationsContentContributor : IRspkgContentContributor
{
    private readonly IApplicationDbContext _db;
    private readonly IOpsReadinessEvaluator _opsReadinessEvaluator;

    public OperationsContentContributor(IApplicationDbContext db, IOpsReadinessEvaluator opsReadinessEvaluator)
    {
        _db = db;
        _opsReadinessEvaluator = opsReadinessEvaluator;
    }

    public string Section => "operations";
    public int Order => 3;

    public async Task ContributeAsync(ZipArchive archive, Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // 1. Waybills
        var waybills = await _db.Waybills.AsNoTracking()
            .Where(w => w.LayoutId == layoutId && w.OrganizationId == organizationId && w.DeletedAt == null)
            .ToListAsync(ct);
        await AddJsonEntryAsync(archive, "operations/waybills.json", waybills, ct);

        // 2. SwitchLists (only non-deleted sessions for this layout)
        var sessionIds = await _db.OpsSessions.AsNoTracking()
            .Where(s => s.LayoutId == layoutId && s.OrganizationId == organizationId && s.DeletedAt == null)
            .Select(s => s.Id)
            .ToListAsync(ct);
        // The session id list becomes an IN filter. When the layout has no live sessions, this
        // file, train-orders.json and timetables.json each hold an empty JSON array.
        var switchLists = await _db.SwitchLists.AsNoTracking()
            .Where(sl => sl.OrganizationId == organizationId && sl.DeletedAt == null && sessionIds.Contains(sl.OpsSessionId))
            .ToListAsync(ct);
        await AddJsonEntryAsync(archive, "operations/switchlists.json", switchLists, ct);

        // 3. TrainOrders
        var trainOrders = await _db.TrainOrders.AsNoTracking()
            .Where(to => to.OrganizationId == organizationId && to.DeletedAt == null && sessionIds.Contains(to.OpsSessionId))
            .ToListAsync(ct);
        await AddJsonEntryAsync(archive, "operations/train-orders.json", trainOrders, ct);

        // 4. Timetables
        var timetables = await _db.TimetableEntries.AsNoTracking()
            .Where(te => te.OrganizationId == organizationId && te.DeletedAt == null && sessionIds.Contains(te.OpsSessionId))
            .ToListAsync(ct);
        await AddJsonEntryAsync(archive, "operations/timetables.json", timetables, ct);

        // 5. Roles
        var roles = await _db.RoleDefinitions.AsNoTracking()
            .Where(rd => rd.OrganizationId == organizationId && rd.DeletedAt == null)
            .ToListAsync(ct);
        // Roles are filtered by organization only, so every live role definition in the
        // organization is exported, whatever layout is being packaged.
        await AddJsonEntryAsync(archive, "operations/roles.json", roles, ct);

        // 6. Scoring Rules
        var scoring = new { OnTimePoints = 10, EarlyPoints = 5, LatePoints = 3, IncidentPenalty = 20 };
        // These scoring values are fixed in code rather than read from the database, and the
        // anonymous object serializes to JSON with these four property names.
        await AddJsonEntryAsync(archive, "operations/scoring.json", scoring, ct);

        // 7. Industry Assignments
        var commodityAssignments = await _db.CommodityAssignments.AsNoTracking()
            .Where(ca => ca.LayoutId == layoutId && ca.OrganizationId == organizationId && ca.DeletedAt == null)
            .ToListAsync(ct);
        await AddJsonEntryAsync(archive, "operations/industries.json", commodityAssignments, ct);

        // 8. Ops Readiness
        var readinessDto = await _opsReadinessEvaluator.EvaluateAsync(layoutId, ct) ?? new()
        {
            LayoutId = layoutId,
            RequiredScore = 60,
            SupportsOperations = false,
            IsReady = false,
            BlockingReason = "Layout readiness could not be evaluated during package export."
        };
        // When the evaluator returns null, a fallback with IsReady false, RequiredScore 60 and an
        // explanatory BlockingReason is written instead, so readiness.json is present in every
        // package that gets this far.
        await AddJsonEntryAsync(archive, "operations/readiness.json", readinessDto, ct);
    }

    /// <summary>
    /// Same helper as in the layout contributor: it disposes the entry stream before returning, so
    /// the next entry can be created.
    /// </summary>
    private static async Task AddJsonEntryAsync<T>(ZipArchive archive, string path, T data, CancellationToken ct)
    {
        var entry = archive.CreateEntry(path);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, data, cancellationToken: ct);
    }
}
