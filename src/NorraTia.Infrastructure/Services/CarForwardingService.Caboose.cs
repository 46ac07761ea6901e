using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

// Caboose-at-end validation. The primary era of the layout decides whether a caboose is required
// at the rear of the consist. The rear unit is determined by TrainConsist.Position, never
// re-sorted. A violation is FLAGGED in the diagnostics and the consist is left UNCHANGED.
public partial class CarForwardingService : ICarForwardingService
{
    /// <summary>
    /// This only appends at most one message to diagnostics. Nothing is added when no caboose is
    /// required or the rear unit is a caboose.
    /// </summary>
    private async Task CheckCabooseAtEndAsync(
        Guid layoutId,
        Guid organizationId,
        Train train,
        List<string> diagnostics,
        CancellationToken cancellationToken)
    {
        // The primary era drives the caboose-at-rear rule.
        var primaryEra = await _context.Layouts
            .Where(l => l.Id == layoutId && l.OrganizationId == organizationId && l.DeletedAt == null)
            .Select(l => l.PrimaryEra)
            .FirstOrDefaultAsync(cancellationToken);

        bool cabooseRearRequired = EraRequiresCaboose(primaryEra);
        if (cabooseRearRequired)
        {
            // The rear unit is the link with the highest Position. Soft-deleted links and rolling
            // stock outside the organization are skipped, so the next live unit becomes the rear.
            var rearUnit = await _context.TrainConsists
                .Join(_context.RollingStocks, c => c.RollingStockId, rs => rs.Id, (c, rs) => new { c, rs })
                .Where(x => x.c.TrainId == train.Id && x.c.DeletedAt == null
                    && x.rs.OrganizationId == organizationId && x.rs.DeletedAt == null)
                .OrderByDescending(x => x.c.Position)
                .Select(x => new { x.rs.Type })
                .FirstOrDefaultAsync(cancellationToken);

            // An empty consist gives a null rear unit and counts as a violation. The follow-up
            // query then finds no caboose, so the message reports that none is present.
            if (rearUnit == null || rearUnit.Type != RollingStockType.Caboose)
            {
                // The message distinguishes a caboose present elsewhere in the consist from none at all.
                bool cabooseElsewhere = await _context.TrainConsists
                    .Join(_context.RollingStocks, c => c.RollingStockId, rs => rs.Id, (c, rs) => new { c, rs })
                    .Where(x => x.c.TrainId == train.Id && x.c.DeletedAt == null
                        && x.rs.OrganizationId == organizationId && x.rs.DeletedAt == null
                        && x.rs.Type == RollingStockType.Caboose)
                    .Select(x => x.c.Id)
                    .AnyAsync(cancellationToken);

                // This line is reached only after the era was judged to require a caboose.
                var eraName = primaryEra!.Value;
                // A blank or whitespace name falls back to the train Id, so the message always
                // identifies the train.
                var trainLabel = string.IsNullOrWhiteSpace(train.Name) ? train.Id.ToString() : train.Name;
                diagnostics.Add(cabooseElsewhere
                    ? $"Train {trainLabel}: the {eraName} era requires a caboose at the rear of the consist, but the rear unit is not a caboose (a caboose is present mid-consist); flagged (partial build — consist not modified)."
                    : $"Train {trainLabel}: the {eraName} era requires a caboose at the rear of the consist, but none is present; flagged (partial build — consist not modified).");
            }
        }
    }
}
