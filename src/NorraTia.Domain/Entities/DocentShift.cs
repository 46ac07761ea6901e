/*
 * Schedules one shift for one organization membership on one date, requiring the end time to fall
 * after the start time, and tracks it through the string statuses Scheduled, Confirmed, Completed,
 * Cancelled and NoShow. Create starts it as Scheduled, and the other methods move the status or
 * edit details; most of them first refuse certain current statuses, and all of them stamp
 * UpdatedAt. Hours worked are either supplied when the shift is completed or derived from the
 * scheduled times, the same way ScheduledHours computes them.
 */
using System.Text.Json.Serialization;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class DocentShift : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid MembershipId { get; private set; }
    public DateOnly ShiftDate { get; private set; }
    public TimeOnly StartTime { get; private set; }
    public TimeOnly EndTime { get; private set; }
    public string ShiftType { get; private set; } = "Regular";
    public string? Location { get; private set; }
    public Guid? ExhibitId { get; private set; }
    public int? MaxVisitors { get; private set; }
    public string? Notes { get; private set; }
    public string Status { get; private set; } = "Scheduled";
    public string? CancelReason { get; private set; }
    public DateTime? CancelledAt { get; private set; }
    public DateTime? ConfirmedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public decimal? ActualHoursWorked { get; private set; }

    public virtual Organization Organization { get; private set; } = null!;
    public virtual OrganizationMembership Membership { get; private set; } = null!;
    public virtual Exhibit? Exhibit { get; private set; }

    /// <summary>
    /// The attribute lets System.Text.Json deserialize through this private parameterless
    /// constructor.
    /// </summary>
    [JsonConstructor]
    private DocentShift() { }

    public static DocentShift Create(
        Guid organizationId,
        Guid membershipId,
        DateOnly shiftDate,
        TimeOnly startTime,
        TimeOnly endTime,
        string shiftType = "Regular",
        string? location = null,
        Guid? exhibitId = null,
        int? maxVisitors = null,
        string? notes = null)
    {
        // Only same-day spans pass: a shift across midnight such as 22:00 to 02:00 is rejected
        // because 02:00 compares as earlier, and equal start and end times are rejected too.
        if (endTime <= startTime)
            throw new ArgumentException("End time must be after start time");

        return new DocentShift
        {
            OrganizationId = organizationId,
            MembershipId = membershipId,
            ShiftDate = shiftDate,
            StartTime = startTime,
            EndTime = endTime,
            ShiftType = shiftType,
            Location = location,
            ExhibitId = exhibitId,
            MaxVisitors = maxVisitors,
            Notes = notes,
            Status = "Scheduled",
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Confirm()
    {
        if (Status == "Cancelled")
            throw new InvalidOperationException("Cannot confirm a cancelled shift");

        Status = "Confirmed";
        ConfirmedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete(decimal? actualHours = null)
    {
        if (Status == "Cancelled")
            throw new InvalidOperationException("Cannot complete a cancelled shift");

        Status = "Completed";
        CompletedAt = DateTime.UtcNow;

        // Hours passed in are stored as given, even when they differ from the scheduled span.
        if (actualHours.HasValue)
        {
            ActualHoursWorked = actualHours.Value;
        }
        else
        {
            // Example: 09:00 to 13:30 gives 4.5 hours, and rounding to two decimals turns a
            // 20-minute span into 0.33.
            var scheduledDuration = EndTime.ToTimeSpan() - StartTime.ToTimeSpan();
            ActualHoursWorked = Math.Round((decimal)scheduledDuration.TotalHours, 2);
        }

        UpdatedAt = DateTime.UtcNow;
    }

    public void Cancel(string reason)
    {
        if (Status == "Completed")
            throw new InvalidOperationException("Cannot cancel a completed shift");

        Status = "Cancelled";
        CancelReason = reason;
        CancelledAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkNoShow()
    {
        // Applies from any current status and records zero hours, with CompletedAt marking when
        // the no-show was recorded.
        Status = "NoShow";
        CompletedAt = DateTime.UtcNow;
        ActualHoursWorked = 0;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Update(
        TimeOnly? startTime = null,
        TimeOnly? endTime = null,
        string? location = null,
        string? shiftType = null,
        Guid? exhibitId = null,
        int? maxVisitors = null,
        string? notes = null)
    {
        if (Status == "Completed" || Status == "Cancelled")
            throw new InvalidOperationException("Cannot update a completed or cancelled shift");

        // Both times are assigned before the check, so a change to only one side is compared with
        // the stored value of the other; moving just the start to 17:00 fails when the end is
        // 16:00.
        if (startTime.HasValue) StartTime = startTime.Value;
        if (endTime.HasValue) EndTime = endTime.Value;

        if (EndTime <= StartTime)
            throw new ArgumentException("End time must be after start time");

        // Null means leave unchanged, so these fields can be changed through this method but not
        // cleared.
        if (location != null) Location = location;
        if (shiftType != null) ShiftType = shiftType;
        if (exhibitId.HasValue) ExhibitId = exhibitId.Value;
        if (maxVisitors.HasValue) MaxVisitors = maxVisitors.Value;
        if (notes != null) Notes = notes;

        UpdatedAt = DateTime.UtcNow;
    }

    public void Reassign(Guid newMembershipId)
    {
        if (Status == "Completed")
            throw new InvalidOperationException("Cannot reassign a completed shift");

        // Moving the shift to another membership drops any confirmation: the status returns to
        // Scheduled and ConfirmedAt is cleared. Only Completed is refused, so a Cancelled shift is
        // also reopened this way.
        MembershipId = newMembershipId;
        Status = "Scheduled";
        ConfirmedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Recomputed on each read from the current times; for example, 08:15 to 12:00 gives 3.75.
    /// </summary>
    public decimal ScheduledHours => Math.Round((decimal)(EndTime.ToTimeSpan() - StartTime.ToTimeSpan()).TotalHours, 2);
}
