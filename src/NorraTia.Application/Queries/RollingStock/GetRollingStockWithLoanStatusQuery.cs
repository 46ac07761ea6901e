/*
 * Reports one rolling stock item together with its current loan state and whether it can be
 * borrowed. The handler loads the item with its Owner and returns a failure Result if it does not
 * exist. Otherwise it separately looks up an Active loan with its Borrower and the photo flagged
 * primary. It then combines the three into a RollingStockWithLoanStatusDto wrapped in a success
 * Result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

public class GetRollingStockWithLoanStatusQuery : IQuery<Result<RollingStockWithLoanStatusDto>>
{
    public Guid RollingStockId { get; set; }

    /// <summary>
    /// User ID to check if they can borrow (not the owner).
    /// </summary>
    public Guid? UserId { get; set; }
}

/// <summary>
/// Flat view built by the handler. The loan fields stay null or false when the item has no active
/// loan. RoadName, RoadNumber and PrimaryPhotoUrl default to empty strings rather than null.
/// </summary>
public class RollingStockWithLoanStatusDto
{
    public Guid Id { get; set; }
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string PrimaryPhotoUrl { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? Scale { get; set; }

    public bool IsOnLoan { get; set; }
    public Guid? CurrentLoanId { get; set; }
    public string? BorrowerName { get; set; }
    public DateTime? LoanDueDate { get; set; }
    public bool IsOverdue { get; set; }
    public Guid OwnerClubId { get; set; }
    public bool CanBorrow { get; set; }
}

public class GetRollingStockWithLoanStatusHandler : IQueryHandler<GetRollingStockWithLoanStatusQuery, Result<RollingStockWithLoanStatusDto>>
{
    private readonly IApplicationDbContext _context;

    public GetRollingStockWithLoanStatusHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<RollingStockWithLoanStatusDto>> HandleAsync(GetRollingStockWithLoanStatusQuery request, CancellationToken cancellationToken = default)
    {
        var rollingStock = await _context.RollingStocks
            .Include(rs => rs.Owner)
            .FirstOrDefaultAsync(rs => rs.Id == request.RollingStockId, cancellationToken);

        if (rollingStock == null)
        {
            // A missing item ends the handler here with this message, so the loan and photo
            // lookups run only for an existing item.
            return Result<RollingStockWithLoanStatusDto>.Failure("Rolling stock not found");
        }

        // Look up active loan separately
        var activeLoan = await _context.EquipmentLoans
            .Include(l => l.Borrower)
            .FirstOrDefaultAsync(l =>
                l.RollingStockId == request.RollingStockId &&
                l.Status == NorraTia.Domain.Enums.LoanStatus.Active,
                cancellationToken);

        // Get primary photo
        var primaryPhoto = await _context.Photos
            .FirstOrDefaultAsync(p =>
                p.EntityId == request.RollingStockId &&
                p.EntityType == "RollingStock" &&
                p.IsPrimary,
                cancellationToken);

        // IsOnLoan, the loan fields and IsOverdue all derive from the single Active loan found, if
        // any. A photo counts only when IsPrimary is set; otherwise PrimaryPhotoUrl is empty, with
        // no fallback to another photo. CanBorrow requires no active loan and an OrganizationId
        // different from UserId. When UserId is null that comparison is always true, so loan
        // status alone decides.
        var result = new RollingStockWithLoanStatusDto
        {
            Id = rollingStock.Id,
            RoadName = rollingStock.RoadName,
            RoadNumber = rollingStock.RoadNumber ?? string.Empty,
            PrimaryPhotoUrl = primaryPhoto?.Url ?? string.Empty,
            Manufacturer = rollingStock.Manufacturer,
            Model = rollingStock.ModelNumber,
            Scale = rollingStock.Scale,
            IsOnLoan = activeLoan != null,
            CurrentLoanId = activeLoan?.Id,
            BorrowerName = activeLoan?.Borrower?.DisplayName,
            LoanDueDate = activeLoan?.DueDate,
            IsOverdue = activeLoan != null && activeLoan.IsOverdue,
            OwnerClubId = rollingStock.OrganizationId,
            CanBorrow = activeLoan == null && rollingStock.OrganizationId != request.UserId // Can't borrow if on loan or is owner
        };

        return Result<RollingStockWithLoanStatusDto>.Success(result);
    }
}
