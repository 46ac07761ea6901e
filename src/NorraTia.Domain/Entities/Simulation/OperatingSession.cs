/*
 * Holds the lifecycle of a multi-participant operating session on a layout. Create starts it in
 * Created. Start moves it to Active, Pause and Resume switch between Active and Paused, and
 * Complete or Cancel end it. Every lifecycle method checks the current Status first and throws
 * InvalidOperationException on a move it does not allow. The clock, shift, episode and settings
 * setters overwrite their values with no Status check. Every mutator stamps UpdatedAt.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Simulation;

public class OperatingSession : BaseEntity, ITenantEntity
{
    public string Name { get; private set; } = string.Empty;
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public OperatingSessionStatus Status { get; private set; }
    public string HostUserId { get; private set; } = string.Empty;
    public SessionType SessionType { get; private set; }
    /// <summary>
    /// This class does not compare the limit against the size of Participants.
    /// </summary>
    public int MaxParticipants { get; private set; } = 8;
    public DateTime? StartedAtUtc { get; private set; }
    public DateTime? PausedAtUtc { get; private set; }
    public DateTime? CompletedAtUtc { get; private set; }
    public int? CurrentEpisodeId { get; private set; }
    /// <summary>
    /// The shift is 0 until Start sets it to 1.
    /// </summary>
    public int CurrentShift { get; private set; } = 0;
    public TimeSpan GameClockTime { get; private set; } = TimeSpan.Zero;
    public int TotalGameMinutesElapsed { get; private set; } = 0;
    public string? Settings { get; private set; }

    public virtual Layout Layout { get; private set; }
    public virtual ICollection<SessionParticipant> Participants { get; private set; } = new List<SessionParticipant>();

    private OperatingSession() { }

    public static OperatingSession Create(
        Guid organizationId,
        Guid layoutId,
        string name,
        SessionType sessionType,
        string hostUserId,
        int maxParticipants = 8,
        string createdBy = null)
    {
        return new OperatingSession
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name,
            SessionType = sessionType,
            HostUserId = hostUserId,
            MaxParticipants = maxParticipants,
            Status = OperatingSessionStatus.Created,
            CurrentShift = 0,
            GameClockTime = TimeSpan.Zero,
            TotalGameMinutesElapsed = 0,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Only a Created session can start, so a completed, cancelled or paused session cannot be
    /// started again this way. Start also sets the episode and resets the shift to 1.
    /// </summary>
    public void Start(int episodeId)
    {
        if (Status != OperatingSessionStatus.Created)
            throw new InvalidOperationException("Can only start a session that is in Created status");

        Status = OperatingSessionStatus.Active;
        CurrentEpisodeId = episodeId;
        CurrentShift = 1;
        StartedAtUtc = DateTime.UtcNow;
        PausedAtUtc = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Pause()
    {
        if (Status != OperatingSessionStatus.Active)
            throw new InvalidOperationException("Can only pause an active session");

        Status = OperatingSessionStatus.Paused;
        PausedAtUtc = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Resume()
    {
        if (Status != OperatingSessionStatus.Paused)
            throw new InvalidOperationException("Can only resume a paused session");

        Status = OperatingSessionStatus.Active;
        PausedAtUtc = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A paused session can be completed directly. In that case PausedAtUtc keeps its last value.
    /// </summary>
    public void Complete()
    {
        if (Status != OperatingSessionStatus.Active && Status != OperatingSessionStatus.Paused)
            throw new InvalidOperationException("Can only complete an active or paused session");

        Status = OperatingSessionStatus.Completed;
        CompletedAtUtc = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Cancel is allowed from Created, Active or Paused. It records the end time in CompletedAtUtc,
    /// so a completed session and a cancelled one differ only in Status.
    /// </summary>
    public void Cancel()
    {
        if (Status == OperatingSessionStatus.Completed || Status == OperatingSessionStatus.Cancelled)
            throw new InvalidOperationException("Cannot cancel a session that is already completed or cancelled");

        Status = OperatingSessionStatus.Cancelled;
        CompletedAtUtc = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both values are stored as given and not checked against each other. For example, a clock of
    /// 2:30 comes with 150 total minutes only if the caller computes that.
    /// </summary>
    public void UpdateGameClock(TimeSpan gameClockTime, int totalMinutes)
    {
        GameClockTime = gameClockTime;
        TotalGameMinutesElapsed = totalMinutes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Zero is accepted, the same value Create sets; only negative shifts throw.
    /// </summary>
    public void SetCurrentShift(int shift)
    {
        if (shift < 0)
            throw new ArgumentOutOfRangeException(nameof(shift), "Shift must be non-negative");
        CurrentShift = shift;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetCurrentEpisode(int episodeId)
    {
        CurrentEpisodeId = episodeId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The JSON text is kept exactly as passed and is not parsed or validated.
    /// </summary>
    public void UpdateSettings(string settingsJson)
    {
        Settings = settingsJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
