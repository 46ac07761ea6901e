/*
 * Lists an organization's rule overrides that are not deleted, sorted by creation time. Callers
 * can narrow the list to one system rule or one layout. Unless live sessions are requested, it
 * keeps only overrides whose session is a non-deleted Standard session. It then loads the
 * referenced rules, sessions, layouts, divisions and subdivisions with one query each, keyed by
 * the distinct ids found in the rows. Each override is mapped to a DTO through those lookups, with
 * placeholder text or null where a lookup has no entry.
 */
namespace NorraTia.Application.Queries.Rules;

using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

/// <summary>List of rule overrides for an org, oldest first.</summary>
public class ListRuleOverridesQueryHandler : IQueryHandler<ListRuleOverridesQuery, List<RuleOverrideDto>>
{
    private readonly IApplicationDbContext _db;

    public ListRuleOverridesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<RuleOverrideDto>> HandleAsync(ListRuleOverridesQuery query, CancellationToken ct = default)
    {
        // Global query filters are bypassed, so the organization and DeletedAt checks here are the
        // only conditions applied to overrides.
        var q = _db.RuleOverrides.IgnoreQueryFilters()
            .Where(o => o.OrganizationId == query.OrganizationId && o.DeletedAt == null);

        if (!query.IncludeLiveSessions)
        {
            // The check runs as a correlated subquery in the database. An override is dropped if
            // its session is missing, deleted, or of any type other than Standard.
            q = q.Where(o => _db.RuleOverrideSessions.Any(s => s.Id == o.SessionId
                                                  && s.SessionType == RuleOverrideSessionType.Standard
                                                  && s.DeletedAt == null));
        }

        if (query.SystemRuleId.HasValue)
        {
            // The value is copied into a plain Guid local so the filter compares against a
            // non-nullable parameter.
            var ruleId = query.SystemRuleId.Value;
            q = q.Where(o => o.SystemRuleId == ruleId);
        }
        if (query.LayoutId.HasValue)
        {
            var layoutId = query.LayoutId.Value;
            q = q.Where(o => o.LayoutId == layoutId);
        }

        // The result list keeps this oldest-first order, because the mapping below projects the
        // rows in sequence.
        var rows = await q.OrderBy(o => o.CreatedAt).ToListAsync(ct);
        // Returning early skips the lookup queries when no overrides match.
        if (rows.Count == 0) return new List<RuleOverrideDto>();

        var ruleIds = rows.Select(o => o.SystemRuleId).Distinct().ToList();
        // Filters are ignored here too, so rules the context would normally hide still supply
        // their name, number and action type.
        var rules = await _db.SystemRules.IgnoreQueryFilters()
            .Where(r => ruleIds.Contains(r.Id))
            .Select(r => new { r.Id, r.Name, r.RuleNumber, r.ActionType })
            .ToDictionaryAsync(r => r.Id, ct);

        var sessionIds = rows.Select(o => o.SessionId).Distinct().ToList();
        var sessions = await _db.RuleOverrideSessions.IgnoreQueryFilters()
            .Where(s => sessionIds.Contains(s.Id))
            .Select(s => new { s.Id, s.SessionType })
            .ToDictionaryAsync(s => s.Id, ct);

        var layoutIds = rows.Where(o => o.LayoutId.HasValue).Select(o => o.LayoutId!.Value).Distinct().ToList();
        // The query is skipped when no override has a layout, and an empty dictionary is used
        // instead.
        var layouts = layoutIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Layouts.IgnoreQueryFilters()
                .Where(l => layoutIds.Contains(l.Id))
                .Select(l => new { l.Id, l.Name })
                .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        var divisionIds = rows.Where(o => o.DivisionId.HasValue).Select(o => o.DivisionId!.Value).Distinct().ToList();
        var divisions = divisionIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.RailroadDivisions.IgnoreQueryFilters()
                .Where(d => divisionIds.Contains(d.Id))
                .Select(d => new { d.Id, d.Name })
                .ToDictionaryAsync(d => d.Id, d => d.Name, ct);

        var subdivisionIds = rows.Where(o => o.SubdivisionId.HasValue).Select(o => o.SubdivisionId!.Value).Distinct().ToList();
        var subdivisions = subdivisionIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.RailroadSubdivisions.IgnoreQueryFilters()
                .Where(s => subdivisionIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Name })
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        return rows.Select(o =>
        {
            // An override whose rule is absent from the lookup still appears, with "(unknown)" and
            // "?" as placeholders.
            var (name, number, action) = rules.TryGetValue(o.SystemRuleId, out var r)
                ? (r.Name, r.RuleNumber, r.ActionType)
                : ("(unknown)", "?", "?");
            var sessionTypeStr = sessions.TryGetValue(o.SessionId, out var s)
                ? s.SessionType.ToString()
                : "(unknown)";
            // The name is null both when LayoutId is null and when the id has no matching layout.
            // The same applies to divisions and subdivisions below.
            var layoutName = o.LayoutId is { } lid && layouts.TryGetValue(lid, out var l) ? l : null;
            var divisionName = o.DivisionId is { } did && divisions.TryGetValue(did, out var d) ? d : null;
            var subdivisionName = o.SubdivisionId is { } sdid && subdivisions.TryGetValue(sdid, out var sd) ? sd : null;

            return new RuleOverrideDto
            {
                Id = o.Id,
                OrganizationId = o.OrganizationId,
                SystemRuleId = o.SystemRuleId,
                RuleName = name,
                RuleNumber = number,
                ActionType = action,
                SessionId = o.SessionId,
                SessionType = sessionTypeStr,
                LayoutId = o.LayoutId,
                LayoutName = layoutName,
                DivisionId = o.DivisionId,
                DivisionName = divisionName,
                SubdivisionId = o.SubdivisionId,
                SubdivisionName = subdivisionName,
                DistrictId = o.DistrictId,
                CellId = o.CellId,
                ElementInstanceId = o.ElementInstanceId,
                ElementClass = o.ElementClass,
                OverrideExpression = o.OverrideExpression,
                IsDisabled = o.IsDisabled,
                EffectiveFrom = o.EffectiveFrom,
                EffectiveTo = o.EffectiveTo,
                Description = o.Description,
                CreatedAt = o.CreatedAt,
                UpdatedAt = o.UpdatedAt,
                ScopeSummary = BuildScopeSummary(layoutName, divisionName, subdivisionName, o.CellId, o.ElementClass),
            };
        }).ToList();
    }

    /// <summary>
    /// Only the most specific location is used, in the order cell, subdivision, division, layout,
    /// and the element class is appended. A cell is shown by its Guid rather than a name. For
    /// example, subdivision "North" with class "Signal" gives "Subdivision: North · Class: Signal".
    /// Class only gives "Class: Signal", and nothing at all gives "System-wide".
    /// </summary>
    private static string BuildScopeSummary(string? layout, string? division,
        string? subdivision, Guid? cellId, string? elementClass)
    {
        var parts = new List<string>();
        if (cellId != null) parts.Add($"Cell: {cellId}");
        else if (subdivision != null) parts.Add($"Subdivision: {subdivision}");
        else if (division != null) parts.Add($"Division: {division}");
        else if (layout != null) parts.Add($"Layout: {layout}");
        if (elementClass != null) parts.Add($"Class: {elementClass}");
        return parts.Count > 0 ? string.Join(" · ", parts) : "System-wide";
    }
}
