using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using NCrontab;

using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.CausalRules.Triggers;

/// <summary>
/// Resolves Scheduled-kind rule candidates: each Active rule's trigger_spec_json holds
/// <c>{ "cron": "&lt;5-field crontab&gt;", "windowMinutes": 5 }</c>. A rule fires when a cron
/// occurrence falls within windowMinutes on either side of the signal's SimTimeUtc; the window
/// absorbs scheduler jitter so a periodic heartbeat doesn't skip an occurrence that lands between ticks.
/// </summary>
public sealed class ScheduledTriggerHandler : ITriggerHandler
{
    private readonly IApplicationDbContext _db;

    public ScheduledTriggerHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public TriggerKind Kind => TriggerKind.Scheduled;

    public async Task<IReadOnlyList<CausalRule>> ResolveCandidatesAsync(TriggerSignal signal, CancellationToken ct = default)
    {
        var candidates = await _db.CausalRules
            .Where(r => r.TriggerKind == TriggerKind.Scheduled && r.Status == CausalRuleStatus.Active)
            .ToListAsync(ct);

        return candidates.Where(r => MatchesSchedule(r, signal.SimTimeUtc)).ToArray();
    }

    private static bool MatchesSchedule(CausalRule rule, DateTime simTimeUtc)
    {
        try
        {
            using var doc = JsonDocument.Parse(rule.TriggerSpecJson);
            if (!doc.RootElement.TryGetProperty("cron", out var cronEl) || cronEl.ValueKind != JsonValueKind.String)
                return false;

            var cron = cronEl.GetString()!;
            // Defaults to a 5-minute window when absent; a non-integer number such as 2.5 throws
            // from GetInt32, which the JsonException handler does not catch.
            var window = doc.RootElement.TryGetProperty("windowMinutes", out var winEl) && winEl.ValueKind == JsonValueKind.Number
                ? winEl.GetInt32()
                : 5;

            // Only five-field crontab strings are accepted; a six-field or invalid expression
            // yields null and the rule never fires.
            var schedule = CrontabSchedule.TryParse(cron, FiveField);
            if (schedule is null) return false;

            // Start from (sim - window) and ask for the next cron occurrence; if it falls inside
            // [sim - window, sim + window], the tick counts.
            var windowStart = simTimeUtc.AddMinutes(-window).AddSeconds(-1);
            // Searching from one second before the window start makes an occurrence exactly at sim
            // - window count. With sim 10:00 and window 5, an occurrence at 09:55 through 10:05
            // fires.
            var nextCronAfterWindowStart = schedule.GetNextOccurrence(windowStart, simTimeUtc.AddMinutes(window + 1));
            // When no occurrence is found before the end bound, NCrontab returns that end bound
            // (sim + window + 1 minute), which lies outside the window and so does not fire.
            return nextCronAfterWindowStart >= simTimeUtc.AddMinutes(-window)
                && nextCronAfterWindowStart <= simTimeUtc.AddMinutes(window);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static readonly CrontabSchedule.ParseOptions FiveField = new() { IncludingSeconds = false };
}
