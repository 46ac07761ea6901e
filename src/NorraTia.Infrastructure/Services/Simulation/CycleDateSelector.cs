/*
 * Builds a new numbered cycle of an era's episode schedule by copying the premiere cycle (cycle 1)
 * episode by episode. Landmark episodes keep their premiere date and content. Every other episode
 * gets a new historical date chosen by a weighted score over each day in its slice. Dates used by
 * the previous few cycles, and dates already taken earlier in the same run, are excluded, so the
 * episode order shapes later picks. The public lookup methods reuse the same candidate generator
 * and scoring helpers without writing anything.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Algorithm-based cycle date selection service.
/// Selects alternate historical dates for non-premiere cycles
/// based on weighted scoring without AI dependency.
/// </summary>
public sealed class CycleDateSelector : ICycleDateSelector
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CycleDateSelector> _logger;

    // Scoring weights (must sum to 1.0)
    private static readonly decimal SeasonalAffinityWeight = 0.30m;
    private static readonly decimal NoveltyWeight = 0.25m;
    private static readonly decimal SignificanceWeight = 0.25m;
    private static readonly decimal SpacingWeight = 0.20m;

    // Number of preceding cycles whose dates are excluded
    private const int ExclusionWindowCycles = 3;

    public CycleDateSelector(
        IApplicationDbContext context,
        ILogger<CycleDateSelector> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Returns a failure result instead of throwing for a bad cycle year, an unknown or inactive
    /// era, a missing premiere schedule or an empty premiere. On success it writes one schedule and
    /// one episode per premiere episode, in two SaveChangesAsync calls, and reports how many
    /// episodes took each path.
    /// </summary>
    public async Task<CycleDateSelectionResult> GenerateAlternateCycleAsync(
        string eraCode,
        int targetCycleYear,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Generating alternate cycle {CycleYear} for era {EraCode}",
            targetCycleYear, eraCode);

        // Cycle 1 is the premiere that every later cycle is copied from, so only 2 and up can be
        // generated here.
        if (targetCycleYear < 2)
        {
            return new CycleDateSelectionResult
            {
                Success = false,
                ErrorMessage = "Target cycle year must be 2 or greater (Cycle A is always hand-curated)",
                EraCode = eraCode,
                TargetCycleYear = targetCycleYear
            };
        }

        // Get era
        var era = await _context.SimEras.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Code == eraCode && e.IsActive, cancellationToken);
        
        if (era == null)
        {
            return new CycleDateSelectionResult
            {
                Success = false,
                ErrorMessage = $"Era '{eraCode}' not found or inactive",
                EraCode = eraCode,
                TargetCycleYear = targetCycleYear
            };
        }

        // Get Cycle A (premiere) schedule
        var premiereSchedule = await _context.SimEpisodeSchedules.AsNoTracking()
            .FirstOrDefaultAsync(s => s.EraId == era.Id && s.CycleYear == 1, cancellationToken);
        
        if (premiereSchedule == null)
        {
            return new CycleDateSelectionResult
            {
                Success = false,
                ErrorMessage = $"No premiere schedule (Cycle A) found for era '{eraCode}'",
                EraCode = eraCode,
                TargetCycleYear = targetCycleYear
            };
        }

        // Get Cycle A episodes
        var premiereEpisodes = await _context.SimEpisodes.AsNoTracking()
            .Where(e => e.ScheduleId == premiereSchedule.Id)
            .OrderBy(e => e.EpisodeNumber)
            .ToListAsync(cancellationToken);

        // An empty premiere would still create an empty schedule below, so it is rejected before
        // anything is written.
        if (premiereEpisodes.Count == 0)
        {
            return new CycleDateSelectionResult
            {
                Success = false,
                ErrorMessage = "Premiere schedule has no episodes",
                EraCode = eraCode,
                TargetCycleYear = targetCycleYear
            };
        }

        // Get dates used in recent cycles (last 3 cycles)
        var excludedDates = await GetUsedDatesAsync(era.Id, targetCycleYear, cancellationToken);

        // Create new schedule for this cycle
        var newSchedule = SimEpisodeSchedule.Create(
            eraId: era.Id,
            cycleYear: targetCycleYear,
            realStartDate: DateTime.UtcNow.Date,
            curatedBy: $"Algorithm_v1_Cycle{targetCycleYear}",
            notes: $"Auto-generated alternate cycle {targetCycleYear} for era {eraCode}");
        
        // The schedule is saved on its own before the loop, and each episode built afterwards
        // reads newSchedule.Id.
        await _context.SimEpisodeSchedules.AddAsync(newSchedule, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        // One of these three counters is incremented for each premiere episode, so their sum
        // equals premiereEpisodes.Count in the result.
        var landmarkPreserved = 0;
        var alternateSelected = 0;
        var fallbacksUsed = 0;
        // Holds midnight dates claimed in this run, whether landmark, alternate or fallback, so
        // later episodes avoid them and are scored by their distance from them. Because episodes
        // are ordered by EpisodeNumber, earlier episodes pick first.
        var selectedDates = new HashSet<DateTime>();

        // Process each episode
        foreach (var premiereEpisode in premiereEpisodes)
        {
            SimEpisode newEpisode;

            // Landmarks skip scoring entirely, so their date is reused even if it appears in the
            // exclusion set from recent cycles.
            if (premiereEpisode.IsLandmark)
            {
                // Landmark episodes: preserve exact date and content
                newEpisode = SimEpisode.Create(
                    eraId: era.Id,
                    scheduleId: newSchedule.Id,
                    episodeNumber: premiereEpisode.EpisodeNumber,
                    cycleYear: targetCycleYear,
                    historicalDate: premiereEpisode.HistoricalDate,
                    title: premiereEpisode.Title,
                    sliceStart: premiereEpisode.SliceStart,
                    sliceEnd: premiereEpisode.SliceEnd,
                    narrativeAct: premiereEpisode.NarrativeAct,
                    isLandmark: true);

                CopyEpisodeContent(newEpisode, premiereEpisode);
                landmarkPreserved++;
                selectedDates.Add(premiereEpisode.HistoricalDate.Date);
            }
            else
            {
                // Non-landmark: select alternate date
                var excludeList = excludedDates.Union(selectedDates).ToList();
                // The exclusion list is rebuilt on every pass so it includes dates picked for
                // earlier episodes of this cycle. The same dates are also passed as
                // alreadySelected, where they drive the spacing score.
                var candidate = SelectBestCandidate(
                    premiereEpisode.SliceStart,
                    premiereEpisode.SliceEnd,
                    premiereEpisode,
                    excludeList,
                    selectedDates);

                // A null candidate means no day in the slice survived: either the slice is shorter
                // than one whole day or every day is excluded.
                if (candidate != null)
                {
                    newEpisode = SimEpisode.Create(
                        eraId: era.Id,
                        scheduleId: newSchedule.Id,
                        episodeNumber: premiereEpisode.EpisodeNumber,
                        cycleYear: targetCycleYear,
                        historicalDate: candidate.HistoricalDate,
                        title: candidate.SuggestedTitle ?? GenerateDateTitle(candidate.HistoricalDate, eraCode),
                        sliceStart: premiereEpisode.SliceStart,
                        sliceEnd: premiereEpisode.SliceEnd,
                        narrativeAct: premiereEpisode.NarrativeAct,
                        isLandmark: false);

                    // Only the economic conditions are copied here, so the briefing, headline,
                    // photo and stored scores of the premiere are not carried to an episode with a
                    // new date. GenerateCandidates always sets SuggestedTitle to null, so the
                    // title above always comes from GenerateDateTitle.
                    CopyEconomicConditions(newEpisode, premiereEpisode);
                    alternateSelected++;
                    selectedDates.Add(candidate.HistoricalDate.Date);
                }
                else
                {
                    // Fallback: use premiere date
                    newEpisode = SimEpisode.Create(
                        eraId: era.Id,
                        scheduleId: newSchedule.Id,
                        episodeNumber: premiereEpisode.EpisodeNumber,
                        cycleYear: targetCycleYear,
                        historicalDate: premiereEpisode.HistoricalDate,
                        title: premiereEpisode.Title,
                        sliceStart: premiereEpisode.SliceStart,
                        sliceEnd: premiereEpisode.SliceEnd,
                        narrativeAct: premiereEpisode.NarrativeAct,
                        isLandmark: false);

                    // The fallback reuses the premiere date even if a recent cycle already used
                    // it, and it copies content like a landmark but stays marked as non-landmark.
                    CopyEpisodeContent(newEpisode, premiereEpisode);
                    fallbacksUsed++;
                    selectedDates.Add(premiereEpisode.HistoricalDate.Date);

                    _logger.LogWarning(
                        "No alternate date found for episode {Episode} in era {Era}, using fallback",
                        premiereEpisode.EpisodeNumber, eraCode);
                }
            }

            // Episodes are only added to the context inside the loop. The single save below writes
            // them all together.
            await _context.SimEpisodes.AddAsync(newEpisode, cancellationToken);
        }

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Generated alternate cycle {CycleYear} for era {EraCode}: {Landmarks} landmarks preserved, {Alternates} alternates selected, {Fallbacks} fallbacks",
            targetCycleYear, eraCode, landmarkPreserved, alternateSelected, fallbacksUsed);

        // ScheduleId points at the schedule saved before the loop, which callers can use to load
        // the generated episodes.
        return new CycleDateSelectionResult
        {
            Success = true,
            EraCode = eraCode,
            TargetCycleYear = targetCycleYear,
            LandmarkEpisodesPreserved = landmarkPreserved,
            AlternateDatesSelected = alternateSelected,
            FallbacksUsed = fallbacksUsed,
            ScheduleId = newSchedule.Id
        };
    }

    /// <summary>
    /// Scores one slice for a single episode number without writing anything. A missing era or
    /// premiere schedule yields null. A missing premiere episode is allowed and simply leaves the
    /// reference null, which gives a neutral seasonal score and no traffic bonus.
    /// </summary>
    public async Task<AlternateDateCandidate?> SelectAlternateDateAsync(
        string eraCode,
        int episodeNumber,
        DateTime sliceStart,
        DateTime sliceEnd,
        IReadOnlyList<DateTime>? excludeDates = null,
        CancellationToken cancellationToken = default)
    {
        var era = await _context.SimEras.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Code == eraCode && e.IsActive, cancellationToken);
        
        if (era == null)
            return null;

        var premiereSchedule = await _context.SimEpisodeSchedules.AsNoTracking()
            .FirstOrDefaultAsync(s => s.EraId == era.Id && s.CycleYear == 1, cancellationToken);
        
        if (premiereSchedule == null)
            return null;

        var referenceEpisode = await _context.SimEpisodes.AsNoTracking()
            .FirstOrDefaultAsync(e => e.ScheduleId == premiereSchedule.Id && e.EpisodeNumber == episodeNumber, cancellationToken);

        // Exclusion matches exact DateTime values against midnight candidate dates, so caller
        // dates with a time part never exclude anything.
        var excludeHashSet = excludeDates?.ToHashSet() ?? new HashSet<DateTime>();
        var alreadySelected = new HashSet<DateTime>();

        // The alreadySelected set is empty, so spacing always scores 10. Novelty is measured only
        // against the caller's exclusions.
        return SelectBestCandidate(sliceStart, sliceEnd, referenceEpisode, excludeHashSet, alreadySelected);
    }

    /// <summary>
    /// Runs synchronously and reads no data, because there is no reference episode and the era is
    /// not looked up. With no reference, the seasonal score is a flat 5 for every day.
    /// </summary>
    public Task<IReadOnlyList<AlternateDateCandidate>> GetCandidateDatesAsync(
        string eraCode,
        DateTime sliceStart,
        DateTime sliceEnd,
        int maxCandidates = 10,
        IReadOnlyList<DateTime>? excludeDates = null,
        CancellationToken cancellationToken = default)
    {
        var excludeHashSet = excludeDates?.ToHashSet() ?? new HashSet<DateTime>();
        // Ordering happens after all days are scored, then the list is cut to maxCandidates. A
        // value of zero or less gives an empty list.
        var candidates = GenerateCandidates(sliceStart, sliceEnd, null, excludeHashSet, new HashSet<DateTime>());
        return Task.FromResult<IReadOnlyList<AlternateDateCandidate>>(
            candidates.OrderByDescending(c => c.SelectionScore).Take(maxCandidates).ToList());
    }

    /// <summary>
    /// OrderByDescending is a stable sort and candidates are generated in date order, so on equal
    /// SelectionScore the earliest day wins.
    /// </summary>
    private AlternateDateCandidate? SelectBestCandidate(
        DateTime sliceStart,
        DateTime sliceEnd,
        SimEpisode? referenceEpisode,
        IReadOnlyCollection<DateTime> excludedDates,
        HashSet<DateTime> alreadySelected)
    {
        var candidates = GenerateCandidates(sliceStart, sliceEnd, referenceEpisode, excludedDates, alreadySelected);
        return candidates.OrderByDescending(c => c.SelectionScore).FirstOrDefault();
    }

    /// <summary>
    /// Produces one scored candidate per whole day from sliceStart up to, but not including,
    /// sliceEnd, skipping excluded and already-selected days.
    /// </summary>
    private List<AlternateDateCandidate> GenerateCandidates(
        DateTime sliceStart,
        DateTime sliceEnd,
        SimEpisode? referenceEpisode,
        IReadOnlyCollection<DateTime> excludedDates,
        HashSet<DateTime> alreadySelected)
    {
        var candidates = new List<AlternateDateCandidate>();
        // The cast truncates any partial day. For example, 1 March 00:00 to 31 March 00:00 gives
        // 30 days, offsets 0 to 29, so 31 March is never a candidate. A reversed or same-day slice
        // returns an empty list.
        var totalDays = (int)(sliceEnd - sliceStart).TotalDays;
        
        if (totalDays <= 0)
            return candidates;

        for (int offset = 0; offset < totalDays; offset++)
        {
            // Candidates are normalized to midnight so they compare equal to the midnight dates
            // held in the exclusion and selection sets.
            var candidateDate = sliceStart.AddDays(offset).Date;
            
            // Skip excluded dates
            if (excludedDates.Contains(candidateDate) || alreadySelected.Contains(candidateDate))
                continue;

            var seasonalScore = ScoreSeasonalAffinity(candidateDate, referenceEpisode);
            var noveltyScore = ScoreNovelty(candidateDate, excludedDates, alreadySelected, sliceStart, sliceEnd);
            var significanceScore = ScoreHistoricalSignificance(candidateDate);
            var spacingScore = ScoreSpacing(candidateDate, alreadySelected, sliceStart, sliceEnd);

            // For example, seasonal 10, novelty 4, significance 6 and spacing 10 give 3.0 + 1.0 +
            // 1.5 + 2.0 = 7.5.
            var totalScore = 
                (seasonalScore * SeasonalAffinityWeight) +
                (noveltyScore * NoveltyWeight) +
                (significanceScore * SignificanceWeight) +
                (spacingScore * SpacingWeight);

            // The railroad and gameplay scores are stored on the candidate but do not feed
            // SelectionScore, so they do not affect which date is picked.
            candidates.Add(new AlternateDateCandidate
            {
                HistoricalDate = candidateDate,
                SelectionScore = Math.Round(totalScore, 3),
                HistoricalSignificanceScore = significanceScore,
                RailroadImpactScore = ScoreRailroadRelevance(candidateDate),
                GameplayValueScore = ScoreGameplayValue(candidateDate, referenceEpisode),
                NoveltyScore = noveltyScore,
                SuggestedTitle = null,
                SelectionReason = GenerateSelectionReason(seasonalScore, noveltyScore, significanceScore)
            });
        }

        return candidates;
    }

    /// <summary>
    /// Compares calendar months only; the year of the candidate and the reference plays no part.
    /// </summary>
    private static decimal ScoreSeasonalAffinity(DateTime candidateDate, SimEpisode? reference)
    {
        if (reference == null)
            return 5.0m; // Neutral score if no reference

        // Score based on month similarity
        var refMonth = reference.HistoricalDate.Month;
        var candidateMonth = candidateDate.Month;

        // Same month = 10, same quarter = 7, adjacent quarter = 5, otherwise 3
        if (candidateMonth == refMonth)
            return 10.0m;
        
        // Months map to quarters 0 to 3: January to March is 0, and October to December is 3.
        var refQuarter = (refMonth - 1) / 3;
        var candidateQuarter = (candidateMonth - 1) / 3;
        
        if (refQuarter == candidateQuarter)
            return 7.0m;
        
        // A distance of 3 counts as adjacent so that winter wraps around the year. For example, a
        // February reference (quarter 0) gives 5 for November (quarter 3) but only 3 for August
        // (quarter 2).
        var quarterDistance = Math.Abs(refQuarter - candidateQuarter);
        return quarterDistance == 1 || quarterDistance == 3 
            ? 5.0m 
            : 3.0m;
    }

    /// <summary>
    /// Rewards distance from the nearest date already used, counting both recent-cycle exclusions
    /// and dates picked in this run.
    /// </summary>
    private static decimal ScoreNovelty(
        DateTime candidateDate,
        IReadOnlyCollection<DateTime> excludedDates,
        HashSet<DateTime> alreadySelected,
        DateTime sliceStart,
        DateTime sliceEnd)
    {
        // In the cycle-generation path, selected dates are also inside excludedDates, so they
        // appear twice here. This is harmless because only the minimum distance is used.
        var allUsed = excludedDates.Concat(alreadySelected).ToList();
        if (allUsed.Count == 0)
            return 10.0m;

        // Score based on temporal spread - prefer dates far from used dates
        var sliceDays = Math.Max(1, (int)(sliceEnd - sliceStart).TotalDays);
        var minDistance = allUsed.Min(used => Math.Abs((candidateDate - used).TotalDays));
        
        // Normalize: 0-10 where 10 = at least half the slice away
        var maxDistance = sliceDays * 0.5;
        // For example, in a 30-day slice maxDistance is 15, so a nearest used date 6 days away
        // scores 6 / 15 × 10 = 4.0. Any distance of 15 days or more scores 10. Used dates outside
        // the slice still count.
        return Math.Round((decimal)(Math.Min(minDistance / maxDistance, 1.0) * 10), 1);
    }

    /// <summary>
    /// Adds fixed calendar bonuses to a base of 5, then caps the total at 10.
    /// </summary>
    private static decimal ScoreHistoricalSignificance(DateTime date)
    {
        // Base score for any valid date
        decimal score = 5.0m;

        // Anniversary bonuses (common anchors)
        if (date.Day == 1) score += 1.0m;  // First of month
        // This bonus can stack with the first-of-month bonus only when a month has one day, which
        // never happens. For example, 31 December 1925 gets 5 + 0.5 + 0.5 for the year = 6.0.
        if (date.Day == DateTime.DaysInMonth(date.Year, date.Month)) score += 0.5m;  // Last of month
        if (date.Month == 1 && date.Day == 1) score += 2.0m;  // January 1
        
        // Decade bonuses
        if (date.Year % 10 == 0) score += 1.5m;
        else if (date.Year % 5 == 0) score += 0.5m;

        // Seasonal significance for railroads
        score += GetRailroadDateBonus(date.Month, date.Day);

        // The cap matters on stacked dates. For example, 1 January 1900 sums to 5 + 1 + 2 + 1.5 +
        // 1 = 10.5 and is capped to 10.
        return Math.Min(score, 10.0m);
    }

    /// <summary>
    /// Uses the same bonus table as the significance score but without the day or year bonuses, so
    /// the result ranges from 5 to 7.
    /// </summary>
    private static decimal ScoreRailroadRelevance(DateTime date)
    {
        // Score based on railroad-significant dates
        var baseScore = 5.0m;
        return Math.Min(baseScore + GetRailroadDateBonus(date.Month, date.Day), 10.0m);
    }

    /// <summary>
    /// Scores weekday, holiday and season preferences, and adds an autumn boost only when the
    /// reference episode's TrafficVolumeIndex is above 1. For example, an October Wednesday with
    /// such a reference scores 5 + 1 + 0.5 + 1 = 7.5.
    /// </summary>
    private static decimal ScoreGameplayValue(DateTime date, SimEpisode? reference)
    {
        decimal score = 5.0m;

        var dayOfWeek = date.DayOfWeek;
        // Mid-week days (Tue-Thu) often have more "interesting" traffic/dispatch challenges
        if (dayOfWeek is DayOfWeek.Tuesday or DayOfWeek.Wednesday or DayOfWeek.Thursday)
            score += 1.0m;

        // Avoid holiday dates (less typical dispatch scenarios)
        if (date.Month == 12 && date.Day >= 24 && date.Day <= 31)
            score -= 1.0m; // Christmas/New Year period
        if (date.Month == 1 && date.Day == 1)
            score -= 0.5m; // New Year's Day

        // Favor spring and autumn dates
        if (date.Month is >= 3 and <= 5 or >= 9 and <= 11)
            score += 0.5m;

        // If we have a reference episode with similar conditions, favor similar dates
        if (reference != null && reference.TrafficVolumeIndex > 1.0m)
        {
            // High-traffic episode - favor busy season if that factors in
            if (date.Month is >= 9 and <= 11) // Fall
                score += 1.0m;
        }

        // The additions shown cannot go below 4 or above 7.5, so the clamp only guards the range.
        return Math.Clamp(score, 0m, 10.0m);
    }

    /// <summary>
    /// Rewards keeping at least an even share of the slice between the candidate and the nearest
    /// date picked in this run. Recent-cycle exclusions are not considered here.
    /// </summary>
    private static decimal ScoreSpacing(
        DateTime candidateDate,
        HashSet<DateTime> alreadySelected,
        DateTime sliceStart,
        DateTime sliceEnd)
    {
        if (alreadySelected.Count == 0)
            return 10.0m;

        // Prefer dates distributed across the slice
        var sliceDays = Math.Max(1, (int)(sliceEnd - sliceStart).TotalDays);
        // The ideal gap shrinks as more dates are picked. For example, a 30-day slice with 2 picks
        // gives 30 / 3 = 10 days.
        var idealSpacing = (double)sliceDays / (alreadySelected.Count + 1);
        
        var minDistance = alreadySelected.Min(sel => Math.Abs((candidateDate - sel).TotalDays));
        var adjustedMin = minDistance / idealSpacing;
        
        // With that ideal gap of 10 days, a nearest pick 4 days away scores 4.0. Any gap of 10
        // days or more scores the full 10.
        return Math.Round((decimal)Math.Min(adjustedMin >= 1.0 ? 10.0 : adjustedMin * 10.0, 10.0), 1);
    }

    // Holiday and significant date bonuses
    private static decimal GetRailroadDateBonus(int month, int day)
    {
        // Matches on month and day only, so a date earns the same bonus in every year. Days 22 to
        // 28 of November all match, whatever the weekday.
        return (month, day) switch
        {
            (5, 10) => 2.0m,  // First Transcontinental
            (4, 28) => 1.5m,
            (9, 27) => 1.5m,
            (12, 24) => 1.0m,  // Christmas Eve
            (1, 1) => 1.0m,  // New Year's Day
            (7, 4) => 0.5m,  // Independence Day
            (3, 1) => 0.5m,
            (10, 1) => 0.5m,
            (11, >= 22 and <= 28) => 0.5m,   // Thanksgiving
            _ => 0m
        };
    }

    // Private helpers
    private async Task<HashSet<DateTime>> GetUsedDatesAsync(
        int eraId, int targetCycleYear, CancellationToken cancellationToken)
    {
        // Get dates from up to the last 3 cycles
        var minCycle = Math.Max(1, targetCycleYear - ExclusionWindowCycles);
        
        // For example, a target of 5 gives minCycle 2 and reads cycles 2 to 4. A target of 2
        // clamps to cycle 1, so only the premiere's dates are excluded.
        var usedDates = await _context.SimEpisodes.AsNoTracking()
            .Where(e => e.EraId == eraId && e.CycleYear >= minCycle && e.CycleYear < targetCycleYear)
            .Select(e => e.HistoricalDate)
            .ToListAsync(cancellationToken);

        // Dates are reduced to midnight so they match the normalized candidate dates in
        // GenerateCandidates.
        return usedDates.Select(d => d.Date).ToHashSet();
    }

    /// <summary>
    /// Copies the text content, the economic conditions and the stored scores, so an episode
    /// reusing the premiere date matches it in everything except identity fields.
    /// </summary>
    private static void CopyEpisodeContent(SimEpisode target, SimEpisode source)
    {
        target.SetContent(
            source.Subtitle,
            source.HistoricalBriefing,
            source.NewspaperHeadline,
            source.HistoricalPhotoUrl);
        
        CopyEconomicConditions(target, source);
        target.SetScores(
            source.HistoricalSignificanceScore,
            source.RailroadImpactScore,
            source.GameplayValueScore);
    }

    /// <summary>
    /// Used alone for alternate-date episodes, so the economic setting carries over even when the
    /// historical date changes.
    /// </summary>
    private static void CopyEconomicConditions(SimEpisode target, SimEpisode source)
    {
        target.SetEconomicConditions(
            source.TrafficVolumeIndex,
            source.GdpGrowthRate,
            source.UnemploymentRate,
            source.ConsumerConfidence,
            source.InterestRate,
            source.InflationRate);
    }

    /// <summary>
    /// The title is built from the month and date alone; eraCode does not affect the text.
    /// </summary>
    private static string GenerateDateTitle(DateTime date, string eraCode)
    {
        var season = date.Month switch
        {
            >= 3 and <= 5 => "Spring",
            >= 6 and <= 8 => "Summer",
            >= 9 and <= 11 => "Autumn",
            _ => "Winter"
        };

        // For example, 14 October 1925 gives "Autumn Operations — October 14, 1925". The month
        // name follows the current culture.
        return $"{season} Operations — {date:MMMM d, yyyy}";
    }

    /// <summary>
    /// Only the seasonal, novelty and significance scores are described; spacing has no phrase of
    /// its own.
    /// </summary>
    private static string GenerateSelectionReason(decimal seasonalScore, decimal noveltyScore, decimal significanceScore)
    {
        var reasons = new List<string>();
        
        if (seasonalScore >= 9.0m)
            reasons.Add("excellent seasonal match");
        else if (seasonalScore >= 7.0m)
            reasons.Add("good seasonal fit");
        
        if (noveltyScore >= 8.0m)
            reasons.Add("high novelty");
        else if (noveltyScore >= 5.0m)
            reasons.Add("moderate novelty");
        
        if (significanceScore >= 7.0m)
            reasons.Add("historically significant date");

        // A candidate with a seasonal score of 5, novelty below 5 and significance below 7 gets
        // the generic wording.
        return reasons.Count > 0 
            ? string.Join(", ", reasons)
            : "algorithmically selected";
    }
}
