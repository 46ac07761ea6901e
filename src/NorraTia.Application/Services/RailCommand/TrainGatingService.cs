/*
 * Decides whether a train may run under a mapped train description, failing open (returning true)
 * when no description is mapped or the mapped one is not found. Otherwise it loads that
 * description, then every undeleted description of the same layout and organization, and hands
 * both to the matcher, whose verdict is returned.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.Trains;

namespace NorraTia.Application.Services.RailCommand;

public sealed class TrainGatingService : ITrainGatingService
{
    private readonly IApplicationDbContext _context;
    private readonly ITrainDescriptionMatcher _matcher;

    public TrainGatingService(
        IApplicationDbContext context,
        ITrainDescriptionMatcher matcher)
    {
        _context = context;
        _matcher = matcher;
    }

    public async Task<bool> IsPermittedAsync(
        Guid organizationId,
        Guid layoutId,
        Guid? trainDescriptionId,
        TrainView train,
        CancellationToken cancellationToken = default)
    {
        // A null or empty description id, or an empty organization id, counts as unmapped, so no
        // database read happens.
        if (trainDescriptionId is null || trainDescriptionId == Guid.Empty
            || organizationId == Guid.Empty)
        {
            return true; // pattern off / device not mapped — plain train, permit.
        }

        // IgnoreQueryFilters bypasses global filters, so organization, layout and soft-delete are
        // checked explicitly here; Entries and PatternLines are loaded eagerly for the matcher.
        var description = await _context.TrainDescriptions
            .IgnoreQueryFilters()
            .Include(d => d.Entries)
            .Include(d => d.PatternLines)
            .FirstOrDefaultAsync(
                d => d.Id == trainDescriptionId
                     && d.OrganizationId == organizationId
                     && d.LayoutId == layoutId
                     && d.DeletedAt == null,
                cancellationToken);

        if (description == null)
        {
            return true; // mapped description deleted — no enforcement target.
        }

        // Bounded domain: the layout's descriptions (SYS-039). One query.
        var descriptions = await _context.TrainDescriptions
            .IgnoreQueryFilters()
            .Include(d => d.Entries)
            .Include(d => d.PatternLines)
            .Where(d => d.LayoutId == description.LayoutId
                        && d.OrganizationId == organizationId
                        && d.DeletedAt == null)
            .ToDictionaryAsync(d => d.Id, d => d, cancellationToken);

        // The dictionary is keyed by Id, includes the target description itself, and limits the
        // matcher's id lookups to this layout's descriptions.
        var context = new TrainMatchContext { DescriptionsById = descriptions };

        return _matcher.IsMatch(train, description, context);
    }
}
