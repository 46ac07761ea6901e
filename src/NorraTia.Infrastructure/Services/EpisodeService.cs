/*
 * Reads pre-written episode data for simulated eras and advances each active era to its next
 * episode. Every episode lookup follows the same chain: find the active era by code, then that
 * era's active schedule, then the episode with the requested number in that schedule. The found
 * episode is loaded with its child collections, and MapToDetail flattens it into DTOs.
 * GetTodaysEpisodeAsync and AdvanceDailyEpisodesAsync both reach episodes through
 * GetEpisodeByNumberAsync. Advancement changes tracked era and world-state entities, saves them
 * once, and then reads back each era's new current episode. Two clock helpers turn the current UTC
 * time into a shift number and an in-game time of day.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Simulation;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implements IEpisodeService backed by the application database.
/// Episodes are stored ahead of time; users simply query what was already written.
/// </summary>
public class EpisodeService : IEpisodeService
{
    /// <summary>
    /// Shared by every method; AdvanceDailyEpisodesAsync needs it to track the entities it loads so
    /// that one SaveChangesAsync call persists their changes.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<EpisodeService> _logger;

    public EpisodeService(IApplicationDbContext context, ILogger<EpisodeService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<EpisodeDetail?> GetTodaysEpisodeAsync(string eraCode, CancellationToken cancellationToken = default)
    {
        // The code must match exactly and the era must be active, so an inactive era is treated
        // the same as a missing one.
        SimEra? era = await _context.SimEras
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Code == eraCode && e.IsActive, cancellationToken);

        if (era is null)
        {
            _logger.LogWarning("Era {EraCode} not found or inactive", eraCode);
            return null;
        }

        // Only the current episode number is taken from this era row; GetEpisodeByNumberAsync
        // queries the era again on its own.
        return await GetEpisodeByNumberAsync(eraCode, era.CurrentEpisodeNumber, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<EpisodeDetail?> GetEpisodeByNumberAsync(string eraCode, int episodeNumber, CancellationToken cancellationToken = default)
    {
        // Repeats the active-era check so callers can ask for any episode number directly; unlike
        // GetTodaysEpisodeAsync, a missing era returns null here without logging.
        SimEra? era = await _context.SimEras
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Code == eraCode && e.IsActive, cancellationToken);

        if (era is null)
            return null;

        // The query has no ordering, so it expects each era to have a single active schedule;
        // episodes in inactive schedules are never returned.
        SimEpisodeSchedule? activeSchedule = await _context.SimEpisodeSchedules
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.EraId == era.Id && s.IsActive, cancellationToken);

        if (activeSchedule is null)
        {
            _logger.LogWarning("No active schedule for era {EraCode}", eraCode);
            return null;
        }

        // An episode is identified by its schedule plus its episode number; the five Include calls
        // load the collections that MapToDetail projects into lists.
        SimEpisode? episode = await _context.SimEpisodes
            .AsNoTracking()
            .Include(e => e.CommodityMultipliers)
            .Include(e => e.RegionalWeather)
            .Include(e => e.Events)
            .Include(e => e.Technologies)
            .Include(e => e.RoleChallenges)
            .FirstOrDefaultAsync(
                e => e.ScheduleId == activeSchedule.Id && e.EpisodeNumber == episodeNumber,
                cancellationToken);

        if (episode is null)
        {
            _logger.LogWarning(
                "Episode {Number} not found in schedule {ScheduleId} for era {EraCode}",
                episodeNumber, activeSchedule.Id, eraCode);
            return null;
        }

        // The era is passed in so the detail carries the era's id, code and name alongside the
        // episode fields.
        return MapToDetail(episode, era);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<EraSummary>> GetActiveErasAsync(CancellationToken cancellationToken = default)
    {
        // Sorted by SortOrder; each era in the loop then costs up to two more queries, so the
        // number of queries grows with the number of active eras.
        List<SimEra> activeEras = await _context.SimEras
            .AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.SortOrder)
            .ToListAsync(cancellationToken);

        List<EraSummary> summaries = [];
        foreach (SimEra era in activeEras)
        {
            // Stays null when the era has no active schedule or no episode at its current number,
            // and that null goes into CurrentEpisodeTitle.
            string? currentTitle = null;

            SimEpisodeSchedule? activeSchedule = await _context.SimEpisodeSchedules
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.EraId == era.Id && s.IsActive, cancellationToken);

            if (activeSchedule is not null)
            {
                // Projects only the title instead of loading the whole episode and its children.
                currentTitle = await _context.SimEpisodes
                    .AsNoTracking()
                    .Where(e => e.ScheduleId == activeSchedule.Id && e.EpisodeNumber == era.CurrentEpisodeNumber)
                    .Select(e => e.Title)
                    .FirstOrDefaultAsync(cancellationToken);
            }

            // Era fields are copied unchanged; only the title comes from the episode lookup.
            summaries.Add(new EraSummary
            {
                EraId                 = era.Id,
                Code                  = era.Code,
                Name                  = era.Name,
                HistoricalStart       = era.HistoricalStart,
                HistoricalEnd         = era.HistoricalEnd,
                CurrentEpisodeNumber  = era.CurrentEpisodeNumber,
                CurrentCycleYear      = era.CurrentCycleYear,
                IsActive              = era.IsActive,
                Themes                = era.Themes,
                OperationsClockRatio  = era.OperationsClockRatio,
                CurrentEpisodeTitle   = currentTitle,
            });
        }

        return summaries;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<EpisodeDetail>> AdvanceDailyEpisodesAsync(CancellationToken cancellationToken = default)
    {
        // Unlike the read methods, this query omits AsNoTracking, because the eras must be tracked
        // for the SaveChangesAsync call below to persist what AdvanceEpisode changes.
        List<SimEra> eras = await _context.SimEras
            .Where(e => e.IsActive)
            .ToListAsync(cancellationToken);

        List<EpisodeDetail> newEpisodes = [];
        foreach (SimEra era in eras)
        {
            // The era's own method updates its counters; the world state below follows whatever
            // CurrentEpisodeNumber holds after this call.
            era.AdvanceEpisode();

            SimEraWorldState? worldState = await _context.SimEraWorldStates
                .FirstOrDefaultAsync(ws => ws.EraId == era.Id, cancellationToken);

            // An era with no world-state row is still advanced; only its own counters change.
            if (worldState is not null)
                worldState.AdvanceToEpisode(era.CurrentEpisodeNumber);

            _logger.LogInformation(
                "Era {EraCode} advanced to episode {EpisodeNumber} (cycle {CycleYear})",
                era.Code, era.CurrentEpisodeNumber, era.CurrentCycleYear);
        }

        // A single save after the loop writes every era and world-state change together, and the
        // read-back below happens only after the save.
        await _context.SaveChangesAsync(cancellationToken);

        foreach (SimEra era in eras)
        {
            // Goes through the AsNoTracking lookup chain for the newly current episode; if an era
            // has no matching episode, it is advanced but left out of the returned list.
            EpisodeDetail? episode = await GetTodaysEpisodeAsync(era.Code, cancellationToken);
            if (episode is not null)
                newEpisodes.Add(episode);
        }

        // The logged count is the number of episodes found, which can be lower than the number of
        // eras actually advanced.
        _logger.LogInformation("Daily episode advancement complete: {Count} eras advanced", newEpisodes.Count);
        return newEpisodes;
    }

    /// <inheritdoc/>
    public int GetCurrentShiftNumber()
    {
        // Six 4-hour UTC shifts per day:
        // 1 = 00:00, 2 = 04:00, 3 = 08:00, 4 = 12:00, 5 = 16:00, 6 = 20:00
        return (DateTime.UtcNow.Hour / 4) + 1;
    }

    /// <inheritdoc/>
    public TimeSpan GetCurrentGameTime()
    {
        // Each 4-hour real shift spans one 24-hour game day.
        // Game time advances at 6 game minutes per real minute, counted from the start of the current shift.
        DateTime utcNow = DateTime.UtcNow;
        // Integer division rounds the hour down to its shift boundary, for example 13 becomes 12.
        int shiftStartHour = (utcNow.Hour / 4) * 4;
        // Rebuilds the shift start from the date parts with zero minutes and seconds, so elapsed
        // time is measured from the shift boundary.
        DateTime shiftStart = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, shiftStartHour, 0, 0, DateTimeKind.Utc);
        TimeSpan elapsed = utcNow - shiftStart;
        // For example, at 13:30 UTC the elapsed time is 90 real minutes, which gives 540 game
        // minutes.
        double gameMinutes = elapsed.TotalMinutes * 6;
        // 540 / 60 gives game hour 9; near the end of a shift the value approaches 1440 game
        // minutes, and the modulo keeps the hour in 0..23.
        int gameHour    = (int)(gameMinutes / 60) % 24;
        // 540 % 60 gives minute 0, so the result is 09:00; fractional game minutes are cut off and
        // seconds are always zero.
        int gameMinute  = (int)(gameMinutes % 60);
        return new TimeSpan(gameHour, gameMinute, 0);
    }

    // =========================================================================
    // Mapping
    // =========================================================================

    private static EpisodeDetail MapToDetail(SimEpisode episode, SimEra era) => new()
    {
        EpisodeId          = episode.Id,
        EraId              = era.Id,
        EraCode            = era.Code,
        EraName            = era.Name,
        EpisodeNumber      = episode.EpisodeNumber,
        CycleYear          = episode.CycleYear,
        HistoricalDate     = episode.HistoricalDate,
        Title              = episode.Title,
        Subtitle           = episode.Subtitle,
        HistoricalBriefing = episode.HistoricalBriefing,
        NewspaperHeadline  = episode.NewspaperHeadline,
        HistoricalPhotoUrl = episode.HistoricalPhotoUrl,
        NarrativeAct       = episode.NarrativeAct,
        IsLandmark         = episode.IsLandmark,
        Economics = new EpisodeEconomicSnapshot
        {
            TrafficVolumeIndex = episode.TrafficVolumeIndex,
            GdpGrowthRate      = episode.GdpGrowthRate,
            UnemploymentRate   = episode.UnemploymentRate,
            ConsumerConfidence = episode.ConsumerConfidence,
            InterestRate       = episode.InterestRate,
            InflationRate      = episode.InflationRate,
        },
        CommodityMultipliers = episode.CommodityMultipliers
            .Select(cm => new EpisodeCommodityMultiplierDto
            {
                CommodityCode    = cm.CommodityCode,
                VolumeMultiplier = cm.VolumeMultiplier,
                PriceMultiplier  = cm.PriceMultiplier,
                Reason           = cm.Reason,
            }).ToList(),
        Weather = episode.RegionalWeather
            .Select(rw => new EpisodeWeatherDto
            {
                Region                 = rw.Region,
                TemperatureFahrenheit  = rw.TemperatureFahrenheit,
                Precipitation          = rw.Precipitation,
                Severity               = rw.Severity,
                TrafficImpactMultiplier = rw.TrafficImpactMultiplier,
                Description            = rw.Description,
            }).ToList(),
        Events = episode.Events
            .Select(ev => new EpisodeEventDto
            {
                EventType          = ev.EventType,
                Title              = ev.Title,
                Description        = ev.Description,
                ImpactSeverity     = ev.ImpactSeverity,
                AffectedRegion     = ev.AffectedRegion,
                AffectedCommodity  = ev.AffectedCommodity,
                ImpactMechanic     = ev.ImpactMechanic,
            }).ToList(),
        Technologies = episode.Technologies
            .Select(t => new EpisodeTechnologyDto
            {
                Category        = t.Category,
                TechnologyKey   = t.TechnologyKey,
                DisplayName     = t.DisplayName,
                IsAvailable     = t.IsAvailable,
                IsNewThisEpisode = t.IsNewThisEpisode,
            }).ToList(),
        RoleChallenges = episode.RoleChallenges
            .Select(rc => new EpisodeRoleChallengeDto
            {
                RoleType            = rc.RoleType,
                ChallengeDescription = rc.ChallengeDescription,
                BonusMultiplier     = rc.BonusMultiplier,
                Difficulty          = rc.Difficulty,
            }).ToList(),
    };
}
