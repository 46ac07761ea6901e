/*
 * Returns every simulation episode whose episode number equals today's UTC day of year, across all
 * eras and ordered by era sort order. The date is also returned as a yyyy-MM-dd string.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetCurrentEpisodesQueryHandler(IApplicationDbContext context) : IQueryHandler<GetCurrentEpisodesQuery, CurrentEpisodesDto>
{
    public async Task<CurrentEpisodesDto> HandleAsync(GetCurrentEpisodesQuery query, CancellationToken cancellationToken = default)
    {
        var today = DateTime.UtcNow;
        // Day of year runs from 1 to 366, so 1 February gives 32, and an episode numbered 366
        // matches only on 31 December of a leap year.
        var dayOfYear = today.DayOfYear;

        var episodes = await context.SimEpisodes
            .Include(e => e.Era)
            .Where(e => e.EpisodeNumber == dayOfYear)
            .OrderBy(e => e.Era.SortOrder)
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

        return new CurrentEpisodesDto
        {
            Date = today.ToString("yyyy-MM-dd"),
            Episodes = episodes
        };
    }
}
