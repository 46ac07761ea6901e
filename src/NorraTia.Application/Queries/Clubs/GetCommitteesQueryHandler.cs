/*
 * Loads the current tenant's committees that are not soft-deleted, optionally skipping inactive
 * ones, and maps each one to a CommitteeDto with chair and vice-chair display names and a member
 * count. The tenant comes from the database context, and a missing tenant throws inside the try
 * block. Any exception is caught and returned as IsSuccess false with its message, rather than
 * rethrown.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Clubs;

public class GetCommitteesQueryHandler : IQueryHandler<GetCommitteesQuery, GetCommitteesResult>
{
    private readonly IApplicationDbContext _context;

    public GetCommitteesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetCommitteesResult> HandleAsync(GetCommitteesQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // A null tenant throws here, so the catch below reports "No organization context" as
            // the error message.
            var organizationId = _context.CurrentTenantId
                ?? throw new InvalidOperationException("No organization context");

            var committeesQuery = _context.ClubCommittees
                .Include(c => c.Chair)
                    .ThenInclude(m => m!.User)
                .Include(c => c.ViceChair)
                    .ThenInclude(m => m!.User)
                .Include(c => c.Members)
                .Where(c => c.OrganizationId == organizationId && c.DeletedAt == null);

            // The inactive filter is added only when IncludeInactive is false, so the default
            // query returns active committees only.
            if (!query.IncludeInactive)
            {
                committeesQuery = committeesQuery.Where(c => c.IsActive);
            }

            // Rows sort by SortOrder, and Name breaks ties: two committees with SortOrder 1 come
            // out in alphabetical order.
            var committees = await committeesQuery
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToListAsync(cancellationToken);

            // Members is included in the query, so the count reflects members who have not left.
            var dtos = committees.Select(c => new CommitteeDto
            {
                Id = c.Id,
                Name = c.Name,
                Description = c.Description,
                MeetingSchedule = c.MeetingSchedule,
                Budget = c.Budget,
                IsActive = c.IsActive,
                SortOrder = c.SortOrder,
                ChairId = c.ChairId,
                ChairName = c.Chair?.User?.DisplayName,
                ViceChairId = c.ViceChairId,
                ViceChairName = c.ViceChair?.User?.DisplayName,
                MemberCount = c.Members?.Count(m => m.LeftAt == null) ?? 0
            }).ToList();

            return new GetCommitteesResult
            {
                IsSuccess = true,
                Committees = dtos
            };
        }
        catch (Exception ex)
        {
            return new GetCommitteesResult
            {
                IsSuccess = false,
                ErrorMessage = $"Failed to load committees: {ex.Message}"
            };
        }
    }
}
