/*
 * Logs each shift change. It reads the current clock state, then asks the episode service for the
 * active eras and, one era at a time, for that era's episode of the day. The job keeps no state
 * and only writes log lines. With no try/catch, a failure in either service propagates to the
 * caller.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Job that fires every 4 hours at each shift boundary.
/// Logs the shift transition and the episodes available for each active era.
/// </summary>
public class ShiftBoundaryJob : IScheduledJob
{
    private readonly IOperationsClockService _clockService;
    private readonly IEpisodeService _episodeService;
    private readonly ILogger<ShiftBoundaryJob> _logger;

    public ShiftBoundaryJob(
        IOperationsClockService clockService,
        IEpisodeService episodeService,
        ILogger<ShiftBoundaryJob> logger)
    {
        _clockService = clockService;
        _episodeService = episodeService;
        _logger = logger;
    }

    public string JobName => "shift-boundary";
    /// <summary>
    /// Minute 0 of every fourth hour fires at 00:00, 04:00, 08:00, 12:00, 16:00 and 20:00, which is
    /// six runs per day.
    /// </summary>
    public string CronExpression => "0 */4 * * *";
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromSeconds(30);
    public bool IsEnabled => true;
    public string Description => "Processes shift boundary transitions every 4 hours (6 shifts per day)";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // The clock state is read once, so every log line of this run carries the same shift
        // number and times.
        var clockState = _clockService.GetClockState();

        _logger.LogInformation(
            "=== SHIFT BOUNDARY === Shift {ShiftNumber} starting at {ShiftStart:HH:mm} UTC | " +
            "Game time resets to 00:00 | Next shift ends {ShiftEnd:HH:mm} UTC",
            clockState.ShiftNumber,
            clockState.ShiftStartUtc,
            clockState.ShiftEndUtc);

        // Get active eras and log what episodes are available
        var eras = await _episodeService.GetActiveErasAsync(cancellationToken);

        foreach (var era in eras)
        {
            // Each era's episode is awaited in turn, so run time grows with the number of eras. A
            // null result means no episode for that era, and the era gets no log line.
            var todaysEpisode = await _episodeService.GetTodaysEpisodeAsync(era.Code, cancellationToken);
            if (todaysEpisode != null)
            {
                // F0 prints the traffic index with no decimals; for example, 1234.6 prints as
                // 1235.
                _logger.LogInformation(
                    "  {EraName} Shift {Shift}: Episode {Number} \"{Title}\" ({Date:yyyy-MM-dd}) | " +
                    "Traffic: {Traffic:F0} | {EventCount} events | {TechCount} tech available",
                    era.Name,
                    clockState.ShiftNumber,
                    todaysEpisode.EpisodeNumber,
                    todaysEpisode.Title,
                    todaysEpisode.HistoricalDate,
                    todaysEpisode.Economics.TrafficVolumeIndex,
                    todaysEpisode.Events.Count,
                    todaysEpisode.Technologies.Count);
            }
        }

        // The count includes eras that had no episode today, so it can be larger than the number
        // of per-era lines above.
        _logger.LogInformation(
            "Shift {ShiftNumber} initialized for {EraCount} active eras. " +
            "Players joining this shift will experience a fresh playthrough of today's episodes.",
            clockState.ShiftNumber,
            eras.Count);
    }
}
