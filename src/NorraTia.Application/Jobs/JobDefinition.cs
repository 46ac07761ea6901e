namespace NorraTia.Application.Jobs;

/// <summary>
/// Defines a scheduled job's configuration and scheduling parameters.
/// </summary>
public sealed record JobDefinition
{
    /// <summary>
    /// Unique identifier for the job (e.g., "invoice-reminders", "damage-retention-tiering")
    /// </summary>
    public string JobName { get; init; } = string.Empty;

    /// <summary>
    /// Human-readable description of what the job does
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Cron expression for job scheduling (e.g., "0 8 * * *" for daily at 8 AM UTC)
    /// </summary>
    public string CronExpression { get; init; } = string.Empty;

    /// <summary>
    /// Interval for job execution (used if not null, otherwise uses CronExpression)
    /// </summary>
    public TimeSpan? Interval { get; init; }

    /// <summary>
    /// Expected execution duration for monitoring and timeout purposes
    /// </summary>
    public TimeSpan ExpectedDuration { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Determines if the job is currently enabled for execution
    /// </summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Whether the job should run on all instances or only the primary instance
    /// </summary>
    public bool RunOnAllInstances { get; init; } = false;

    /// <summary>
    /// The type that implements IScheduledJob for this job
    /// </summary>
    public Type JobType { get; init; } = typeof(object);

    /// <summary>
    /// Timestamp of last execution (UTC)
    /// </summary>
    public DateTime? LastRunAt { get; init; }

    /// <summary>
    /// Calculated timestamp for next scheduled execution (UTC)
    /// </summary>
    public DateTime? NextRunAt { get; init; }

    /// <summary>
    /// Calculated status of the job
    /// </summary>
    public JobStatus Status { get; init; } = JobStatus.Idle;

    /// <summary>
    /// Creates a JobDefinition from an IScheduledJob instance
    /// </summary>
    public static JobDefinition FromJob<T>(T job) where T : IScheduledJob
    {
        // JobType is the runtime type of the job, so the concrete class is kept even when
        // called through an IScheduledJob-typed variable.
        return new JobDefinition
        {
            JobName = job.JobName,
            Description = job.Description,
            CronExpression = job.CronExpression,
            Interval = job.Interval,
            ExpectedDuration = job.ExpectedDuration,
            IsEnabled = job.IsEnabled,
            RunOnAllInstances = job.RunOnAllInstances,
            JobType = job.GetType(),
            NextRunAt = CalculateNextRun(job.CronExpression, job.Interval)
        };
    }

    /// <summary>
    /// Calculates the delay until the next execution
    /// </summary>
    public TimeSpan GetDelayUntilNextRun(DateTime? fromTime = null)
    {
        // The same instant is used for the next-run lookup and the subtraction, so the delay is
        // consistent with the time it was computed from.
        var now = fromTime ?? DateTime.UtcNow;
        var nextRun = GetNextRunTime(now);

        if (nextRun == null)
            return TimeSpan.MaxValue; // Never run

        var delay = nextRun.Value - now;
        // An overdue next run is clamped to zero, so callers run immediately instead of getting a
        // negative delay.
        return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
    }

    /// <summary>
    /// Calculates the next run time based on cron expression or interval
    /// </summary>
    public DateTime? GetNextRunTime(DateTime? fromTime = null)
    {
        return CalculateNextRun(CronExpression, Interval, fromTime);
    }

    /// <summary>
    /// Gets a human-readable schedule description
    /// </summary>
    public string ScheduleDescription
    {
        get
        {
            // A non-empty cron takes precedence over Interval, the same order CalculateNextRun
            // uses.
            if (!string.IsNullOrEmpty(CronExpression))
            {
                // Convert cron expression to readable format
                return ParseCronToHumanReadable(CronExpression);
            }

            if (Interval.HasValue)
            {
                var ts = Interval.Value;
                // The patterns are tested in order on fractional minutes. For example, 90 minutes
                // falls under "< 1440" and formats as "Every 2 hours" because F0 rounds 1.5 hours.
                return ts.TotalMinutes switch
                {
                    1 => "Every minute",
                    < 60 => $"Every {ts.TotalMinutes:F0} minutes",
                    60 => "Every hour",
                    < 1440 => $"Every {ts.TotalHours:F0} hours",
                    1440 => "Daily",
                    _ => $"Every {ts.TotalDays:F0} days"
                };
            }

            return "Manual only";
        }
    }

    /// <summary>
    /// Parses a standard 5-part cron expression to human-readable format
    /// </summary>
    private static string ParseCronToHumanReadable(string cron)
    {
        var parts = cron.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Text with fewer than five fields is returned unchanged. With six or more fields, only
        // the first five are read.
        if (parts.Length < 5) return cron;

        var minute = parts[0];
        var hour = parts[1];
        var day = parts[2];
        var month = parts[3];
        var dayOfWeek = parts[4];

        // Every minute pattern
        if (minute == "*" && hour == "*" && day == "*" && month == "*" && dayOfWeek == "*")
            return "Every minute";

        // Every N minutes pattern
        if (minute.StartsWith("*/") && hour == "*" && day == "*" && month == "*" && dayOfWeek == "*")
        {
            var n = minute[2..];
            return $"Every {n} minutes";
        }

        // Every hour pattern
        if (minute != "*" && hour == "*" && day == "*" && month == "*" && dayOfWeek == "*")
            return minute == "0" ? "Hourly" : $"Hourly at :{minute.PadLeft(2, '0')}";

        // Daily at specific time
        if (minute != "*" && hour != "*" && day == "*" && month == "*" && dayOfWeek == "*")
        {
            var time = FormatTime(hour, minute);
            return $"Daily at {time}";
        }

        // Weekly on specific day
        if (minute != "*" && hour != "*" && day == "*" && month == "*" && dayOfWeek != "*")
        {
            var time = FormatTime(hour, minute);
            var dayName = GetDayName(dayOfWeek);
            return $"Weekly on {dayName} at {time}";
        }

        // Monthly on specific day
        if (minute != "*" && hour != "*" && day != "*" && month == "*" && dayOfWeek == "*")
        {
            var time = FormatTime(hour, minute);
            var ordinal = GetOrdinal(day);
            return $"Monthly on {ordinal} at {time}";
        }

        return $"Custom ({cron})";
    }

    private static string FormatTime(string hour, string minute)
    {
        if (!int.TryParse(hour, out var h)) return $"{hour}:{minute.PadLeft(2, '0')}";
        // A non-numeric minute is displayed as 00.
        if (!int.TryParse(minute, out var m)) m = 0;
        var period = h >= 12 ? "PM" : "AM";
        // 0 becomes 12 AM, 12 stays 12 PM, and 13 becomes 1 PM.
        var displayHour = h == 0 ? 12 : (h > 12 ? h - 12 : h);
        return $"{displayHour}:{m:D2} {period} UTC";
    }

    private static string GetDayName(string dayOfWeek) => dayOfWeek switch
    {
        "0" or "7" => "Sunday",
        "1" => "Monday",
        "2" => "Tuesday",
        "3" => "Wednesday",
        "4" => "Thursday",
        "5" => "Friday",
        "6" => "Saturday",
        "SUN" => "Sunday",
        "MON" => "Monday",
        "TUE" => "Tuesday",
        "WED" => "Wednesday",
        "THU" => "Thursday",
        "FRI" => "Friday",
        "SAT" => "Saturday",
        _ => dayOfWeek
    };

    private static string GetOrdinal(string day)
    {
        // A non-numeric day, such as "L" or "1-5", is returned as written.
        if (!int.TryParse(day, out var d)) return day;

        // 11, 12 and 13 fall to the default and get "th".
        return d switch
        {
            1 or 21 or 31 => $"{d}st",
            2 or 22 => $"{d}nd",
            3 or 23 => $"{d}rd",
            _ => $"{d}th"
        };
    }

    /// <summary>
    /// Parses cron expression and calculates next execution time
    /// </summary>
    private static DateTime? CalculateNextRun(string? cronExpression, TimeSpan? interval, DateTime? fromTime = null)
    {
        var now = fromTime ?? DateTime.UtcNow;

        if (!string.IsNullOrEmpty(cronExpression))
        {
            try
            {
                // Parse uses NCrontab's default five-field format. Any parse or lookup failure
                // yields null rather than an exception.
                var schedule = NCrontab.CrontabSchedule.Parse(cronExpression);
                return schedule.GetNextOccurrence(now);
            }
            catch
            {
                return null;
            }
        }

        // A zero or negative interval means no scheduled run.
        return interval.HasValue && interval.Value > TimeSpan.Zero ? now.Add(interval.Value) : null;
    }

    /// <summary>
    /// Returns a copy with the given status
    /// </summary>
    public JobDefinition WithStatus(JobStatus status)
    {
        return this with { Status = status };
    }

    /// <summary>
    /// Updates job timing information
    /// </summary>
    public JobDefinition WithLastRunNow()
    {
        return this with
        {
            LastRunAt = DateTime.UtcNow,
            NextRunAt = CalculateNextRun(CronExpression, Interval)
        };
    }
}
