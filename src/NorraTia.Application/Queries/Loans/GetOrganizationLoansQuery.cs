/*
 * Defines a query for the loans of one organization, which can be narrowed to a single loan
 * status, and its handler. The handler always filters on OrganizationId and adds the status filter
 * only when Status has a value. It then projects each matching loan into a LoanSummaryDto, with no
 * ordering or paging, and returns the whole list wrapped in a successful Result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Loans;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Loans;

/// <summary>
/// Query to get loans for an organization
/// </summary>
public class GetOrganizationLoansQuery : IQuery<Result<List<LoanSummaryDto>>>
{
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// A null Status means loans in every status are returned.
    /// </summary>
    public LoanStatus? Status { get; set; }
}

/// <summary>
/// Handler for GetOrganizationLoansQuery
/// </summary>
public class GetOrganizationLoansQueryHandler : IQueryHandler<GetOrganizationLoansQuery, Result<List<LoanSummaryDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetOrganizationLoansQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<LoanSummaryDto>>> HandleAsync(GetOrganizationLoansQuery request, CancellationToken cancellationToken)
    {
        var query = _context.EquipmentLoans
            .Include(l => l.Equipment)
            .Include(l => l.Organization)
            .Where(l => l.OrganizationId == request.OrganizationId);

        // Status is optional; this filter is added on top of the organization filter only when a
        // status is given.
        if (request.Status.HasValue)
        {
            query = query.Where(l => l.Status == request.Status.Value);
        }

        // EquipmentName joins RoadName and RoadNumber with one space and is not trimmed, and
        // Status is returned as the enum's name string.
        var loans = await query
            .Select(l => new LoanSummaryDto
            {
                Id = l.Id,
                EquipmentId = l.RollingStockId,
                EquipmentName = string.Format("{0} {1}", l.Equipment!.RoadName, l.Equipment.RoadNumber),
                BorrowerName = l.Borrower!.DisplayName,
                Status = l.Status.ToString(),
                CheckoutDate = l.CheckoutDate,
                ExpectedReturnDate = l.DueDate
            })
            .ToListAsync(cancellationToken);

        return Result<List<LoanSummaryDto>>.Success(loans);
    }
}
