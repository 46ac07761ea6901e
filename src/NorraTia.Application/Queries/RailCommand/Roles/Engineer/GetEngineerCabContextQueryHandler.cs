/*
 * Builds the engineer cab view for one train in the current tenant. It resolves the tenant, loads
 * the train without tracking, then joins the consist to rolling stock to find the lead locomotive.
 * The train's operation mode and speed pass through three static helpers that produce the
 * authority kind, the headline text and the signal aspect. A missing tenant or an unknown train
 * returns a failure result instead of throwing, and mile-post fields are always left null.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Engineer;

/// <summary>
/// Composes the EngineerCab shell context — header lead loco + speed, authority panel
/// (kind + next marker), and signal aspect ahead — from canonical Train state and
/// its consist.
/// </summary>
public class GetEngineerCabContextQueryHandler : IQueryHandler<GetEngineerCabContextQuery, Result<EngineerCabContextDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetEngineerCabContextQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<EngineerCabContextDto>> HandleAsync(
        GetEngineerCabContextQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty tenant id stops the query before any database read.
        if (organizationId == Guid.Empty)
            return Result<EngineerCabContextDto>.Failure("No tenant context");

        // Filtering on both organization and id means a train id from another tenant reports
        // "Train not found".
        var train = await _context.Trains
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.OrganizationId == organizationId && t.Id == query.TrainId, cancellationToken);

        if (train is null)
            return Result<EngineerCabContextDto>.Failure("Train not found");

        // The lead is the locomotive consist entry with the smallest Position. A consist with no
        // locomotive gives null.
        var lead = await _context.TrainConsists
            .AsNoTracking()
            .Join(
                _context.RollingStocks.AsNoTracking(),
                c => c.RollingStockId,
                rs => rs.Id,
                (c, rs) => new { c, rs })
            .Where(x => x.c.TrainId == train.Id && x.c.IsLocomotive)
            .OrderBy(x => x.c.Position)
            .Select(x => new { x.rs.Id, x.rs.ReportingMark, x.rs.RoadNumber })
            .FirstOrDefaultAsync(cancellationToken);

        // Example: mark "UP" with number "844" gives "UP 844". A blank number gives just the mark,
        // and no lead gives a dash.
        var leadLabel = lead is null
            ? "—"
            : string.IsNullOrWhiteSpace(lead.RoadNumber)
                ? lead.ReportingMark
                : $"{lead.ReportingMark} {lead.RoadNumber}";

        var authorityKind = MapAuthorityKind(train.OperationMode);
        var signalAspect = MapSignalAspect(train.CurrentSpeed, train.OperationMode);
        var direction = string.IsNullOrWhiteSpace(train.Direction) ? "Stop" : train.Direction;

        return Result<EngineerCabContextDto>.Success(new EngineerCabContextDto
        {
            TrainId = train.Id,
            LayoutId = train.LayoutId,
            EraCode = query.EraCode,
            TrainSymbol = string.IsNullOrWhiteSpace(train.Symbol) ? train.Name : train.Symbol!,
            LeadLocomotiveId = lead?.Id,
            LeadLocomotiveLabel = leadLabel,
            AuthorityKind = authorityKind,
            AuthorityHeadline = BuildAuthorityHeadline(authorityKind, train.NextMarker),
            AuthorityToMp = null,
            SignalAspectAhead = signalAspect,
            CurrentMp = null,
            SpeedLimitMph = train.MaxSpeed,
            Direction = direction,
        });
    }

    /// <summary>
    /// Matching ignores case. A null mode or an unlisted value such as "yard" falls through to
    /// Restricted.
    /// </summary>
    private static string MapAuthorityKind(string operationMode) =>
        operationMode?.ToLowerInvariant() switch
        {
            "ctc" => "Ctc",
            "trackwarrant" or "warrant" => "TrackWarrant",
            "dtc" => "Dtc",
            _ => "Restricted",
        };

    private static string BuildAuthorityHeadline(string authorityKind, string? nextMarker)
    {
        var core = authorityKind switch
        {
            "Ctc" => "CTC signal indication governs",
            "TrackWarrant" => "Track Warrant in effect",
            "Dtc" => "DTC block authority granted",
            _ => "Restricted speed — proceed prepared to stop",
        };
        // Example: Dtc with marker "MP 12" gives "DTC block authority granted · next MP 12". A
        // blank marker leaves only the core text.
        return string.IsNullOrWhiteSpace(nextMarker) ? core : $"{core} · next {nextMarker}";
    }

    private static string MapSignalAspect(int? currentSpeed, string operationMode)
    {
        // A null or non-positive speed counts as stopped. CTC then shows Stop and other modes show
        // Restricting, while a moving train shows Clear or Approach.
        if (string.Equals(operationMode, "ctc", StringComparison.OrdinalIgnoreCase))
            return (currentSpeed ?? 0) <= 0 ? "Stop" : "Clear";
        return (currentSpeed ?? 0) <= 0 ? "Restricting" : "Approach";
    }
}
