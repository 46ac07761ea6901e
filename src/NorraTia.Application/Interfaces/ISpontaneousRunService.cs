using System;
using System.Collections.Generic;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// JMRI's "Spontaneous Run" simulator (simulator.SpontaneousRun) — automatically
/// generates train runs between random block pairs across a layout. See
/// project_jmri_spontaneous_run_port.md and RAILCOMMAND_STREAMING_ENGINE_ROADMAP.md.
/// </summary>
public interface ISpontaneousRunService
{
    /// <summary>
    /// The enabled flag, configuration, participants and block pool are all held per layout.
    /// </summary>
    void SetEnabled(Guid layoutId, bool enabled);
    bool IsEnabled(Guid layoutId);
    void Configure(Guid layoutId, SpontaneousRunConfiguration config);
    SpontaneousRunConfiguration GetConfiguration(Guid layoutId);

    /// <summary>
    /// Participants are added as objects, but removed and queried by train id.
    /// </summary>
    void AddParticipant(Guid layoutId, SpontaneousRunParticipant participant);
    void RemoveParticipant(Guid layoutId, Guid trainId);
    IReadOnlyList<SpontaneousRunParticipant> GetParticipants(Guid layoutId);
    bool IsParticipating(Guid layoutId, Guid trainId);

    /// <summary>
    /// Blocks join the pool by string id and role, and leave by id alone.
    /// </summary>
    void AddBlockToPool(Guid layoutId, string blockId, SpontaneousBlockRole role);
    void RemoveBlockFromPool(Guid layoutId, string blockId);
    IReadOnlyList<SpontaneousBlockEntry> GetBlockPool(Guid layoutId);

    IReadOnlyList<SpontaneousRun> GetActiveRuns(Guid layoutId);
    /// <summary>
    /// maxCount defaults to 50, which caps how much history comes back.
    /// </summary>
    IReadOnlyList<SpontaneousRun> GetRunHistory(Guid layoutId, int maxCount = 50);
    void CancelRun(Guid layoutId, Guid runId);
    void CancelAllRuns(Guid layoutId);

    /// <summary>Immediately fire one run attempt (used by SIMULATE TRIGGER RANDOM RUN and by the tick loop).</summary>
    SpontaneousRunResult TriggerRun(Guid layoutId);

    /// <summary>Walk JMRI's nextRun() priority loop: (re)start the timer while enabled, trigger due runs. Called by the simulation tick orchestrator.</summary>
    void ProcessTick(Guid layoutId, TimeSpan elapsed);

    /// <summary>
    /// Disposing the returned handle ends the subscription for that layout.
    /// </summary>
    IDisposable Subscribe(Guid layoutId, Action<SpontaneousRunEvent> callback);
}

/// <summary>
/// How often and how many spontaneous runs a layout starts.
/// </summary>
public class SpontaneousRunConfiguration
{
    public TimeSpan MinInterval { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan MaxInterval { get; set; } = TimeSpan.FromSeconds(90);
    public int MaxConcurrentRuns { get; set; } = 1;
    public bool RequireDifferentBlocks { get; set; } = true;
}

/// <summary>
/// A train that takes part in spontaneous runs; a MaxRunsPerSession of zero means no limit.
/// </summary>
public class SpontaneousRunParticipant
{
    public Guid TrainId { get; set; }
    public string TrainName { get; set; } = string.Empty;
    public int MaxRunsPerSession { get; set; }
    public int RunCount { get; set; }
}

/// <summary>
/// A block in the pool, usable as a start, a destination or both.
/// </summary>
public class SpontaneousBlockEntry
{
    public string BlockId { get; set; } = string.Empty;
    public SpontaneousBlockRole Role { get; set; }
}

/// <summary>
/// One spontaneous run of a train from a start block to a destination block.
/// </summary>
public class SpontaneousRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TrainId { get; set; }
    public string TrainName { get; set; } = string.Empty;
    public string StartBlockId { get; set; } = string.Empty;
    public string DestinationBlockId { get; set; } = string.Empty;
    public SpontaneousRunStatus Status { get; set; }
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedUtc { get; set; }
}

/// <summary>
/// A run started, cancelled or skipped, as told to subscribers.
/// </summary>
public class SpontaneousRunEvent
{
    public SpontaneousRunEventType EventType { get; set; }
    public Guid? RunId { get; set; }
    public Guid? TrainId { get; set; }
    public string? TrainName { get; set; }
    public string? StartBlockId { get; set; }
    public string? DestinationBlockId { get; set; }
}

/// <summary>
/// The outcome of asking for a run: the run started, or why none could.
/// </summary>
public class SpontaneousRunResult
{
    public bool Success { get; init; }
    public SpontaneousRun? Run { get; init; }
    public string? Error { get; init; }

    public static SpontaneousRunResult Ok(SpontaneousRun run) => new() { Success = true, Run = run };
    public static SpontaneousRunResult Fail(string error) => new() { Success = false, Error = error };
}
