/*
 * Returns every simulation episode, with no filter or paging, flattened into EpisodeDto with the
 * era reduced to its name. The query class has no parameters.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Query to get all simulation episodes.
/// </summary>
public class GetAllEpisodesQuery : IQuery<List<EpisodeDto>>
{
}

/// <summary>
/// Handler for GetAllEpisodesQuery.
/// </summary>
public class GetAllEpisodesQueryHandler : IQueryHandler<GetAllEpisodesQuery, List<EpisodeDto>>
{
    private readonly IApplicationDbContext _context;

    public GetAllEpisodesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<EpisodeDto>> HandleAsync(GetAllEpisodesQuery query, CancellationToken cancellationToken = default)
    {
        // Sorting by the era's SortOrder first keeps each era's episodes together. For example,
        // SortOrder 1 episode 5 comes before SortOrder 2 episode 1, and episodes within one era
        // follow EpisodeNumber.
        return await _context.SimEpisodes
            .Include(e => e.Era)
            .OrderBy(e => e.Era.SortOrder)
            .ThenBy(e => e.EpisodeNumber)
            .Select(e => new EpisodeDto
            {
                Id = e.Id,
                Era = e.Era.Name,
                EpisodeNumber = e.EpisodeNumber,
                HistoricalDate = e.HistoricalDate,
                Title = e.Title,
                Subtitle = e.Subtitle,
                TrafficVolumeIndex = e.TrafficVolumeIndex,
                HistoricalBriefing = e.HistoricalBriefing
            })
            .ToListAsync(cancellationToken);
    }
}
