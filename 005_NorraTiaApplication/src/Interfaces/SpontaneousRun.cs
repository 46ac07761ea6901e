namespace NorraTia.Application.Interfaces;

/// <summary>A spontaneous run: one participating train sent from a start block to a destination.</summary>
public class SpontaneousRun
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid TrainId { get; init; }
    public string TrainName { get; init; } = string.Empty;
    public string StartBlockId { get; init; } = string.Empty;
    public string DestinationBlockId { get; init; } = string.Empty;
    public SpontaneousRunStatus Status { get; set; } = SpontaneousRunStatus.Pending;
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? CompletedUtc { get; set; }
}

/// <summary>How often and how many spontaneous runs a layout gets.</summary>
public class SpontaneousRunConfiguration
{
    /// <summary>The wait before the next run is drawn between these two.</summary>
    public TimeSpan MinInterval { get; set; } = TimeSpan.FromMinutes(1);
    public TimeSpan MaxInterval { get; set; } = TimeSpan.FromMinutes(5);
    public int MaxConcurrentRuns { get; set; } = 1;
    public bool RequireDifferentBlocks { get; set; } = true;
}

/// <summary>A train that may be picked for spontaneous runs.</summary>
public class SpontaneousRunParticipant
{
    public Guid TrainId { get; init; }
    public string TrainName { get; init; } = string.Empty;
    /// <summary>0 means no limit.</summary>
    public int MaxRunsPerSession { get; init; }
    public int RunCount { get; set; }
}

/// <summary>A block in the layout's spontaneous-run pool.</summary>
public class SpontaneousBlockEntry
{
    public string BlockId { get; init; } = string.Empty;
    public SpontaneousBlockRole Role { get; init; }
}

/// <summary>What happened to spontaneous runs, as told to subscribers.</summary>
public class SpontaneousRunEvent
{
    public SpontaneousRunEventType EventType { get; init; }
    public Guid? RunId { get; init; }
    public Guid? TrainId { get; init; }
    public string? TrainName { get; init; }
    public string? StartBlockId { get; init; }
    public string? DestinationBlockId { get; init; }
}

/// <summary>The run a trigger started, or why none was.</summary>
public class SpontaneousRunResult
{
    public bool Success { get; private init; }
    public SpontaneousRun? Run { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static SpontaneousRunResult Ok(SpontaneousRun run) => new() { Success = true, Run = run };
    public static SpontaneousRunResult Fail(string message) => new() { ErrorMessage = message };
}
