/*
 * Loads an organization's non-deleted volunteer hour records, with their membership and user, and
 * narrows them by optional membership, date range, status and activity filters. The one filtered
 * query feeds three reads: a count, a full load for totals, and an ordered page mapped to DTOs.
 * Any exception, including a missing tenant, becomes a failed result carrying its message.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Museums;

public class GetVolunteerHoursQueryHandler : IQueryHandler<GetVolunteerHoursQuery, GetVolunteerHoursResult>
{
    private readonly IApplicationDbContext _context;

    public GetVolunteerHoursQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetVolunteerHoursResult> HandleAsync(GetVolunteerHoursQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // The tenant comes from the context, not the query. Without one, the throw lands in
            // the catch below and yields a failed result.
            var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context");

            // Membership and User are loaded so each DTO can show a display name. Soft-deleted
            // rows are dropped here, so every later count and sum ignores them.
            var hoursQuery = _context.VolunteerHours
                .Include(h => h.Membership)
                    .ThenInclude(m => m.User)
                .Where(h => h.OrganizationId == organizationId && h.DeletedAt == null);

            if (query.MembershipId.HasValue)
            {
                hoursQuery = hoursQuery.Where(h => h.MembershipId == query.MembershipId);
            }

            if (query.FromDate.HasValue)
            {
                // Both date bounds are inclusive, so equal FromDate and ToDate return that one
                // day's shifts.
                hoursQuery = hoursQuery.Where(h => h.ShiftDate >= query.FromDate.Value);
            }

            if (query.ToDate.HasValue)
            {
                hoursQuery = hoursQuery.Where(h => h.ShiftDate <= query.ToDate.Value);
            }

            if (!string.IsNullOrEmpty(query.ApprovalStatus))
            {
                hoursQuery = hoursQuery.Where(h => h.ApprovalStatus == query.ApprovalStatus);
            }

            if (!string.IsNullOrEmpty(query.ActivityType))
            {
                hoursQuery = hoursQuery.Where(h => h.ActivityType == query.ActivityType);
            }

            // This stacks with any ApprovalStatus filter above, so PendingOnly with ApprovalStatus
            // "Approved" returns no rows.
            if (query.PendingOnly)
            {
                hoursQuery = hoursQuery.Where(h => h.ApprovalStatus == "Pending");
            }

            var totalCount = await hoursQuery.CountAsync(cancellationToken);

            // Get all hours for summary
            var allHours = await hoursQuery.ToListAsync(cancellationToken);

            // Totals cover every filtered row, not just the page. Hours with a status other than
            // Approved or Pending count only in TotalHours.
            var summary = new VolunteerHoursSummary
            {
                TotalHours = allHours.Sum(h => h.HoursWorked),
                ApprovedHours = allHours.Where(h => h.ApprovalStatus == "Approved").Sum(h => h.HoursWorked),
                PendingHours = allHours.Where(h => h.ApprovalStatus == "Pending").Sum(h => h.HoursWorked),
                TotalShifts = allHours.Count,
                UniqueVolunteers = allHours.Select(h => h.MembershipId).Distinct().Count()
            };

            // Rows are ordered newest shift first, with later start time breaking ties. Page is
            // 1-based, so Page 3 with PageSize 20 skips 40 rows and takes the next 20.
            var hours = await hoursQuery
                .OrderByDescending(h => h.ShiftDate)
                .ThenByDescending(h => h.StartTime)
                .Skip((query.Page - 1) * query.PageSize)
                .Take(query.PageSize)
                .ToListAsync(cancellationToken);

            var hoursDtos = hours.Select(h => new VolunteerHoursDto
            {
                Id = h.Id,
                MembershipId = h.MembershipId,
                VolunteerName = h.Membership?.User?.DisplayName ?? "Unknown",
                ShiftDate = h.ShiftDate,
                StartTime = h.StartTime,
                EndTime = h.EndTime,
                HoursWorked = h.HoursWorked,
                ActivityType = h.ActivityType,
                Location = h.Location,
                ApprovalStatus = h.ApprovalStatus,
                ApprovedAt = h.ApprovedAt,
                Notes = h.Notes,
                CreatedAt = h.CreatedAt
            }).ToList();

            return new GetVolunteerHoursResult
            {
                IsSuccess = true,
                Hours = hoursDtos,
                TotalCount = totalCount,
                Summary = summary
            };
        }
        catch (Exception ex)
        {
            return new GetVolunteerHoursResult
            {
                IsSuccess = false,
                ErrorMessage = $"Failed to load volunteer hours: {ex.Message}"
            };
        }
    }
}
