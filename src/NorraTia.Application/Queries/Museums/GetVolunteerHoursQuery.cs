/*
 * Defines the request and response shapes for listing volunteer hours. The query carries optional
 * membership, date range, approval status and activity filters plus paging. The result holds a
 * page of VolunteerHoursDto rows, a total count and an aggregate VolunteerHoursSummary.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Museums;

/// <summary>
/// Get volunteer hours with filters and pagination
/// </summary>
public class GetVolunteerHoursQuery : IQuery<GetVolunteerHoursResult>
{
    public Guid? MembershipId { get; set; }
    public DateOnly? FromDate { get; set; }
    public DateOnly? ToDate { get; set; }
    public string? ApprovalStatus { get; set; }
    public string? ActivityType { get; set; }
    public bool PendingOnly { get; set; }
    /// <summary>
    /// Paging defaults to page 1 with 50 rows when the caller sets neither value.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class GetVolunteerHoursResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Hours and Summary are initialised to empty instances, so a freshly constructed result has no
    /// null list or summary.
    /// </summary>
    public List<VolunteerHoursDto> Hours { get; set; } = new();
    public int TotalCount { get; set; }
    public VolunteerHoursSummary Summary { get; set; } = new();
}

public class VolunteerHoursDto
{
    public Guid Id { get; set; }
    public Guid MembershipId { get; set; }
    public string VolunteerName { get; set; } = string.Empty;
    public DateOnly ShiftDate { get; set; }
    public TimeOnly StartTime { get; set; }
    public TimeOnly EndTime { get; set; }
    public decimal HoursWorked { get; set; }
    public string? ActivityType { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// ApprovalStatus is carried as a string, matching the string-typed ApprovalStatus filter on
    /// the query rather than an enum.
    /// </summary>
    public string ApprovalStatus { get; set; } = string.Empty;
    public string? ApprovedByName { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class VolunteerHoursSummary
{
    public decimal TotalHours { get; set; }
    public decimal ApprovedHours { get; set; }
    public decimal PendingHours { get; set; }
    public int TotalShifts { get; set; }
    public int UniqueVolunteers { get; set; }
}
