/*
 * Turns timetable entries and the current operations time into a list of timetable alerts.
 * Evaluate runs the departure check and then the arrival check for each entry, in entry order. It
 * then runs one pass over all entries to find trains in transit toward the same block. Alerts come
 * back in that order, and the helpers share nothing but the list they append to.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

public sealed class TimetableEvaluator : ITimetableEvaluator
{
    /// <summary>
    /// How long before its scheduled time a departure counts as due.
    /// </summary>
    private static readonly TimeSpan DepartureWindowTolerance = TimeSpan.FromMinutes(2);
    /// <summary>
    /// How long before its scheduled arrival a train in transit counts as approaching.
    /// </summary>
    private static readonly TimeSpan ArrivalApproachWindow = TimeSpan.FromMinutes(5);

    public IReadOnlyList<TimetableAlertDto> Evaluate(IReadOnlyList<TimetableEntry> entries, TimeSpan currentOpsTime, LayoutState state)
    {
        var alerts = new List<TimetableAlertDto>();

        foreach (var entry in entries)
        {
            EvaluateDeparture(entry, currentOpsTime, alerts);
            EvaluateArrival(entry, currentOpsTime, alerts);
        }

        EvaluateMeetConflicts(entries, currentOpsTime, state, alerts);

        return alerts;
    }

    /// <summary>
    /// Adds nothing once an actual departure is recorded. With a departure scheduled at 10:00,
    /// 09:57 adds nothing, 09:58 through 10:00 gives Due, and 10:01 gives Overdue.
    /// </summary>
    private static void EvaluateDeparture(TimetableEntry entry, TimeSpan currentOpsTime, List<TimetableAlertDto> alerts)
    {
        if (entry.ActualDepartureOpsTime.HasValue)
        {
            return;
        }

        var scheduled = entry.ScheduledDepartureOpsTime;

        // This test is strict, so a departure at exactly its scheduled time is still only due.
        if (currentOpsTime > scheduled)
        {
            alerts.Add(new TimetableAlertDto
            {
                AlertType = "DepartureOverdue",
                TrainName = entry.TrainName,
                ScheduledTime = scheduled,
                CurrentOpsTime = currentOpsTime,
                Message = $"Train {entry.TrainName} departure is overdue. Scheduled: {FormatTime(scheduled)}, Current: {FormatTime(currentOpsTime)}",
                Severity = "Critical"
            });
        }
        else if (currentOpsTime >= (scheduled - DepartureWindowTolerance))
        {
            alerts.Add(new TimetableAlertDto
            {
                AlertType = "DepartureDue",
                TrainName = entry.TrainName,
                ScheduledTime = scheduled,
                CurrentOpsTime = currentOpsTime,
                Message = $"Train {entry.TrainName} departure is due. Scheduled: {FormatTime(scheduled)}",
                Severity = "Warning"
            });
        }
    }

    /// <summary>
    /// Both ends of the window are inclusive. For a 11:00 arrival, an alert is added from 10:55
    /// through 11:00, and nothing is added after 11:00.
    /// </summary>
    private static void EvaluateArrival(TimetableEntry entry, TimeSpan currentOpsTime, List<TimetableAlertDto> alerts)
    {
        if (!entry.ScheduledArrivalOpsTime.HasValue)
        {
            return;
        }

        // Only trains that have departed but not yet arrived are checked.
        if (!entry.ActualDepartureOpsTime.HasValue || entry.ActualArrivalOpsTime.HasValue)
        {
            return;
        }

        var arrivalTime = entry.ScheduledArrivalOpsTime.Value;
        if (currentOpsTime >= arrivalTime - ArrivalApproachWindow && currentOpsTime <= arrivalTime)
        {
            alerts.Add(new TimetableAlertDto
            {
                AlertType = "ArrivalApproaching",
                TrainName = entry.TrainName,
                ScheduledTime = arrivalTime,
                CurrentOpsTime = currentOpsTime,
                Message = $"Train {entry.TrainName} approaching scheduled arrival at {FormatTime(arrivalTime)}",
                Severity = "Info"
            });
        }
    }

    private static void EvaluateMeetConflicts(IReadOnlyList<TimetableEntry> entries, TimeSpan currentOpsTime, LayoutState state, List<TimetableAlertDto> alerts)
    {
        var activeDepartures = new List<TimetableEntry>();

        foreach (var entry in entries)
        {
            // A train counts here only while it is in transit with a known destination block.
            if (entry.ActualDepartureOpsTime.HasValue && !entry.ActualArrivalOpsTime.HasValue && entry.DestinationBlockId.HasValue)
            {
                activeDepartures.Add(entry);
            }
        }

        // Each unordered pair is compared once. Three trains heading for one block give three
        // alerts, and two give one.
        for (int i = 0; i < activeDepartures.Count; i++)
        {
            for (int j = i + 1; j < activeDepartures.Count; j++)
            {
                var a = activeDepartures[i];
                var b = activeDepartures[j];

                if (a.DestinationBlockId == b.DestinationBlockId)
                {
                    alerts.Add(new TimetableAlertDto
                    {
                        AlertType = "MeetConflict",
                        TrainName = $"{a.TrainName} / {b.TrainName}",
                        ScheduledTime = currentOpsTime,
                        CurrentOpsTime = currentOpsTime,
                        Message = $"Potential meet conflict: {a.TrainName} and {b.TrainName} converging on same block",
                        Severity = "Critical"
                    });
                }
            }
        }
    }

    /// <summary>
    /// Uses total hours, so times past a day are not wrapped: 25h30m prints as "25:30". Seconds are
    /// dropped.
    /// </summary>
    private static string FormatTime(TimeSpan time)
    {
        return $"{(int)time.TotalHours:D2}:{time.Minutes:D2}";
    }
}
